namespace PELDEBEX.ServerCluster.Email.Gateway {
    /// <summary>
    /// Interface of email process manager
    /// </summary>
    public interface IEmailProcessorManager {

        /// <summary>
        /// Process email
        /// </summary>
        /// <param name="emailFile">Email file</param>
        /// <returns>Email mail message</returns>
        GatewayMailMessage ProcessEmail(string emailFile);
    }
}
