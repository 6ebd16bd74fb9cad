/*
 * Records which delivery steps have been done for one email file, with value equality over file
 * name and status.
 */
using System;

namespace PELDEBEX.ServerCluster.Email.Gateway.Delivery
{
    [Serializable]
    public class EmailSendTransactionEntity
    {
        public EmailSendTransactionEntity(string filename) : this(filename, EmailSendTransactionStatus.None)
        {
        }

        public EmailSendTransactionEntity(string filename, EmailSendTransactionStatus status)
        {
            Filename = filename;
            Status = status;
        }

        public string Filename { get; set; }

        public EmailSendTransactionStatus Status { get; set; }

        /// <summary>
        /// Equal only when the other object has the same runtime type, file name and status flags.
        /// </summary>
        public override Boolean Equals(Object obj)
        {
            if (obj == null)
                return false;
            if (obj.GetType() != GetType())
                return false;
            var t = (EmailSendTransactionEntity)obj;
            return t.Filename.Equals(Filename) && t.Status.Equals(Status);
        }

        /// <summary>
        /// Handles null on either side before calling Equals, so two nulls compare true and one
        /// null compares false.
        /// </summary>
        public static Boolean operator ==(EmailSendTransactionEntity obj1, EmailSendTransactionEntity obj2)
        {
            if (ReferenceEquals(obj1, obj2))
                return true;
            if (ReferenceEquals(obj1, null) || ReferenceEquals(obj2, null))
                return false;
            return obj1.Equals(obj2);
        }

        public static Boolean operator !=(EmailSendTransactionEntity obj1, EmailSendTransactionEntity obj2)
        {
            return !(obj1 == obj2);
        }

        /// <summary>
        /// Uses the same two fields as Equals, so equal entities hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return ServerCluster.Common.Utilities.GetObjectHashCode(Filename) ^ Status.GetHashCode();
        }
    }
}
