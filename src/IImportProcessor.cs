/*
 * Declares a single operation that processes one email file by name.
 */
namespace PELDEBEX.ServerCluster.Email.Gateway
{
    public interface IImportProcessor
    {
        void ProcessEmail(string file);
    }
}
