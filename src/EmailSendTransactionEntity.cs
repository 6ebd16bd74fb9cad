/*
 * Pairs an email file name with its send status flags. Equality and both operators compare the
 * file name and the status together, and the hash combines both by XOR. The transaction DAO's
 * List.Contains and Remove rely on this equality.
 */
using System;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Email.Gateway {
	[Serializable]
	public class EmailSendTransactionEntity {

		private string _filename;
		public string Filename {
			get { return _filename; }
			set { _filename = value; }
		}

		private EmailSendTransactionStatus _status;
		public EmailSendTransactionStatus Status {
			get{return _status;}
			set{_status = value;}
		}

		/// <summary>
		/// New records start with status None, the state the DAO treats as registered but not yet
		/// saved to file.
		/// </summary>
		public EmailSendTransactionEntity(string filename) : this(filename, EmailSendTransactionStatus.None) {}

		public EmailSendTransactionEntity(string filename, EmailSendTransactionStatus status) {
			this.Filename = filename;
			this.Status = status;
		}

		#region Support for List.Contains
		public override bool Equals(object obj) {
			if (obj == null) {
				return false;
			}
			if (obj.GetType() != GetType()) {
				return false;
			}
			EmailSendTransactionEntity entity = (EmailSendTransactionEntity) obj;
			// The file name comparison is ordinal and case-sensitive, so names differing only in
			// case are not equal.
			if (entity.Filename.Equals(Filename)) {
				return entity.Status.Equals(Status);
			}
			return false;
		}

		public static bool operator ==(EmailSendTransactionEntity obj1, EmailSendTransactionEntity obj2) {
			//treat null == null
			if((object) obj1 == (object) obj2) {
				return true;
			}
			if ((object) obj1 == null || (object) obj2 == null) {
				return false;
			}
			return obj1.Equals(obj2);
		}

		public static bool operator !=(EmailSendTransactionEntity obj1, EmailSendTransactionEntity obj2) {
			return !(obj1 == obj2);
		}

		public override int GetHashCode() {
			return EquatableUtils.GetObjectHashCode(Filename) ^ Status.GetHashCode();
		}
		#endregion
	}
}
