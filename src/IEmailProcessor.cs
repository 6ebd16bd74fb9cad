namespace PELDEBEX.ServerCluster.Email.Gateway {
    /// <summary>
    /// Email process interface
    /// </summary>
    public interface IEmailProcessor {
        /// <summary>
        /// Process email
        /// </summary>
        /// <param name="gatewayMailMessage">mail message</param>
        /// <returns>Email Item, null is invalid email</returns>
        IGatewayMailMessage ProcessEmail(IGatewayMailMessage gatewayMailMessage);
    }
}
