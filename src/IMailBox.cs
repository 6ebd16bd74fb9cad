namespace PELDEBEX.ServerCluster.Email.Gateway {
    /// <summary>
    /// Email box interface
    /// </summary>
    public interface IMailBox {
        /// <summary>
        /// Exception folder
        /// </summary>
        string Exception { get; }

        /// <summary>
        /// Import folder
        /// </summary>
        string Import { get; }

        /// <summary>
        /// Incoming folder
        /// </summary>
        string Incoming { get; }

        /// <summary>
        /// Invalid folder
        /// </summary>
        string Invalid { get; }

        /// <summary>
        /// Outgoing folder
        /// </summary>
        string Outgoing { get; }

        /// <summary>
        /// Temp folder
        /// </summary>
        string Temp { get; }

        /// <summary>
        /// tnef folder
        /// </summary>
        string Tnef { get; }

        /// <summary>
        /// under liverable
        /// </summary>
        string UnDeliverable { get; }

        /// <summary>
        /// unknown folder.
        /// </summary>
        string Unknown { get; }

        /// <summary>
        /// sync folder
        /// </summary>
        string Sync { get; }

        /// <summary>
        /// Smtp Client
        /// </summary>
        string Client { get; }
    }
}
