namespace PELDEBEX.ServerCluster.Email.Gateway {
    /// <summary>
    /// Message deliver interface
    /// </summary>
    public interface IMessageDeliver {
        /// <summary>
        /// Send message object
        /// </summary>
        /// <param name="msmqPath">MSMQ path</param>
        /// <param name="label">message label</param>
        /// <param name="messageObj">message object</param>
        void SendMessage(string msmqPath, string label, object messageObj);
    }
}
