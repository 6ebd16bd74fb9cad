namespace PELDEBEX.ServerCluster.Email.Gateway {
	using System;

	/// <summary>
	/// The email send transaction status.
	/// </summary>
	[Flags]
	public enum EmailSendTransactionStatus {
		/// <summary>
		/// Flag values are powers of two so a transaction can record several completed steps at
		/// once; None means no step has run yet.
		/// </summary>
		None = 0x00,					// none
		SendEmailOut = 0x01,			// send
		SaveToPELDEBEX = 0x02,				// save
		SendToImap = 0x04,				// imap
		Deleted = 0x08,					// delete
		Add = None, Completed = Deleted,
		SmtpSuccess = SendEmailOut, ImapSuccess = SendToImap, GmailSuccess = SaveToPELDEBEX,
	}
}
