/*
 * Declares three operations, each taking only an email file string.
 */
namespace PELDEBEX.ServerCluster.Email.Gateway
{
    public interface ICaptureOutgoing
    {
        bool CaptureOutgoingEmail(string emailFile);

        void AddHeader(string emailFile);

        void SendEmailToIMapSentItemsFolder(string emailFile);
    }
}
