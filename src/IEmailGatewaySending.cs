using PELDEBEX.Utils.Mail;

namespace PELDEBEX.ServerCluster.Email.Gateway {
    /// <summary>
    /// Interface of email gateway
    /// </summary>
    public interface IEmailGatewaySending {
        /// <summary>
        /// Send email file
        /// </summary>
        /// <param name="emailFile">email file</param>
        void Send(string emailFile);

        /// <summary>
        /// Send mail message
        /// </summary>
        /// <param name="gatewayMailMessage"></param>
        void Send(IGatewayMailMessage gatewayMailMessage);

        /// <summary>
        /// Send UnDeliver notify to sender
        /// </summary>
        /// <param name="file">email file</param>
        /// <param name="errorMessage">error message</param>
        void SendFailedDeliveryNotify(string file, string errorMessage);

        /// <summary>
        /// Takes the same file path that the Send and notify methods accept.
        /// </summary>
        void MoveToUnDeliverableFolder(string file);
    }

}
