namespace PELDEBEX.ServerCluster.Email.Gateway {
	using System;
	/// <summary>
	/// Email type
	/// </summary>
	[Flags]
	public enum EmailType {
		/// <summary>
		/// Skip store this email message
		/// </summary>
		SkipMail = 0,
		/// <summary>
		/// Normal email
		/// </summary>
		NormalMail = 0x01,
		/// <summary>
		/// Flag values are powers of two, so one message can carry several types; SkipMail is zero
		/// and so cannot be tested with HasFlag.
		/// </summary>
		ProjectMail = 0x02,
		BulkMail = 0x04,
		ExchangeGroupMail = 0x08,	// Exchange group email
		BBL = 0x10,
	}
}
