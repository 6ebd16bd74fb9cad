/*
 * Sends an email file, or notifies its sender that delivery failed.
 */
namespace PELDEBEX.ServerCluster.Email.Gateway.Delivery
{
    public interface IEmailDelivery
    {
        void Send(string emailFile);
        void SendFailedDeliveryNotify(string file, string errorMessage);
    }
}
