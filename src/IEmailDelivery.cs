/*
 * Declares sending an email file and reporting a failed delivery.
 */
namespace PELDEBEX.ServerCluster.Email.Gateway
{
    public interface IEmailDelivery
    {
        void Send(string emailFile);

        void SendFailedDeliveryNotify(string file, string errorMessage);
    }
}
