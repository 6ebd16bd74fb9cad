namespace PELDEBEX.ServerCluster.Email.Gateway {
    /// <summary>
    /// Send email queue
    /// </summary>
    public interface IEmailSendQueue {
        /// <summary>
        /// Dequeue email queue item from send list
        /// </summary>
        /// <param name="serverName">server name</param>
        /// <param name="priority">pop priority</param>
        /// <param name="errorMessage">error message</param>
        /// <returns>Email address</returns>
        string Dequeue(string serverName, out int priority, out string errorMessage);

        /// <summary>
        /// Queue email queue item
        /// </summary>
        /// <param name="serverName">Client Server Name</param>
        /// <param name="emailAddress">to email address</param>
        /// <param name="fileName">email file</param>
        /// <param name="errorMessage">error message</param>
        /// <param name="priority">queue priority</param>
        void Enqueue(string serverName, string emailAddress, string fileName, string errorMessage = null, int priority = 0);
    }
}
