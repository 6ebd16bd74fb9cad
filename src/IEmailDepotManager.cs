namespace PELDEBEX.ServerCluster.Email.Gateway {
    using PELDEBEX.Utils.Mail;
    /// <summary>
    /// Email depot interface
    /// </summary>
    public interface IEmailDepotManager {
        /// <summary>
        /// Takes the processed message rather than a file path.
        /// </summary>
        void DepotEmail(IGatewayMailMessage gatewayMailMessage);
    }
}
