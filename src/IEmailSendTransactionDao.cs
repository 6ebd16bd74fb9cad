namespace PELDEBEX.ServerCluster.Email.Gateway {
    /// <summary>
    /// Interface of email transaction status dao.
    /// </summary>
    public interface IEmailSendTransactionDao {
        /// <summary>
        /// Save or update email send transaction entity.
        /// </summary>
        /// <param name="emailSendTransactionEntity">Email send transaction entity.</param>
        void SaveOrUpdate(EmailSendTransactionEntity emailSendTransactionEntity);


        /// <summary>
        /// Transactions are looked up by file name, so the file name serves as the key for send
        /// transactions.
        /// </summary>
        EmailSendTransactionEntity Get(string filename);
    }
}
