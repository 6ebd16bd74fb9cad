namespace PELDEBEX.ServerCluster.Email.Gateway
{
    /// <summary>
    /// A background monitor that the host starts and stops.
    /// </summary>
    public interface IMonitor
    {
        void Start();

        void Stop();
    }
}
