using Microsoft.Extensions.Logging;
using PELDEBEX.Utils.Mail;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.Utils.Common;
using PELDEBEX.ServerCluster.Account;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    /// <summary>
    /// Processor - Save Binary file to disk: ToDisk
    /// or Upload eml file to ftp server: toFtp
    /// </summary>
    public class EmailDepotProcessor : IEmailProcessor
    {
        private readonly IEmailDepotManager myEmailDepotManager;

        public EmailDepotProcessor(IEmailDepotManager emailDepotManager)
        {
            this.myEmailDepotManager = emailDepotManager;
        }

        /// <summary>
        /// (Interface) Depot Email
        /// </summary>
        public IGatewayMailMessage ProcessEmail(IGatewayMailMessage gatewayMailMessage)
        {
            // Storage is delegated entirely; the message is returned unchanged so the next
            // processor receives the same instance.
            this.myEmailDepotManager.DepotEmail(gatewayMailMessage);

            return gatewayMailMessage;
        }
    }
}
