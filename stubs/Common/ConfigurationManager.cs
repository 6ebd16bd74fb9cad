// Stands in for the cluster's server configuration manager; the gateway only passes it around
// (its settings come from System.Configuration.ConfigurationManager.AppSettings).
namespace PELDEBEX.ServerCluster.Server.Config
{
    public interface IConfigurationManager
    {
    }
}
