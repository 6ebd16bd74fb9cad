using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Email.Item;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    /// <summary>
    /// Remote contract for queueing short messages built by other servers of the cluster.
    /// </summary>
    public interface IEmailGateway
    {
        void Send(MessageEventArgs args);

        void Send(MailMsgShort mailmsgShort);
    }
}
