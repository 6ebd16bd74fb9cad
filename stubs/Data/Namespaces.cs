// Stands in for cluster namespaces that gateway files import without using anything from them:
// one marker type each, so that the namespace exists.
namespace PELDEBEX.ServerCluster.Account.Core
{
    internal static class NamespaceMarker
    {
    }
}

namespace PELDEBEX.ServerCluster.Common
{
    internal static class NamespaceMarker
    {
    }
}

namespace PELDEBEX.ServerCluster.Property
{
    internal static class NamespaceMarker
    {
    }
}

namespace PELDEBEX.ServerCluster.Message.Queue.Interface
{
    internal static class NamespaceMarker
    {
    }
}

namespace PELDEBEX.ServerCluster.Project.Interface
{
    internal static class NamespaceMarker
    {
    }
}
