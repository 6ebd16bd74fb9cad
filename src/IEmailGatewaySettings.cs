namespace PELDEBEX.ServerCluster.Email.Gateway {
    /// <summary>
    /// Interface of email gateway settings
    /// </summary>
    public interface IEmailGatewaySettings {
        /// <summary>
        /// New message queue path
        /// </summary>
        string ClientNotifyQueuePath { get; }

        /// <summary>
        /// A count read only through this getter; the interface sets nothing.
        /// </summary>
        int NewEmailMessageCount { get; }
    }
}
