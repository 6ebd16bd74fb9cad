namespace PELDEBEX.ServerCluster.Email.Gateway
{
    /// <summary>
    /// Remote contract for queueing mail to send.
    /// </summary>
    public interface IEmailSending
    {
        void SendNotificationEmail(string from, string to, string subject, string body, bool html);

        void Send(string emailFile);
    }
}
