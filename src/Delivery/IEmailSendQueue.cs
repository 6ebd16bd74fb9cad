/*
 * Per-server queue of email files, each carrying a priority and its last error message.
 */
namespace PELDEBEX.ServerCluster.Email.Gateway.Delivery
{
    public interface IEmailSendQueue
    {
        string Dequeue(string serverName, out int priority, out string errorMessage);
        void Eequeue(string serverName, string emailAddress, string fileName, string errorMessage = null, int priority = 0);
    }
}
