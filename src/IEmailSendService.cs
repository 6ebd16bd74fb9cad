using System.Threading.Tasks;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    public interface IEmailSendService
    {
        /// <summary>
        /// Sends one mail file through the sender's Google, Microsoft 365 or SMTP account.
        /// </summary>
        Task SendEmail(string emlFilePath);
    }
}
