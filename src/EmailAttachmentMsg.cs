/*
 * Holds the details of one email attachment: its name, its size as a 64-bit number, and a Guid
 * identifier for its binary file. Each value is read and written through a property with no
 * checks.
 */
using System;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    public class EmailAttachmentMsg
    {
        private string mName;
        private long mSize;
        private Guid mBinaryFileId;

        public string Name
        {
            get
            {
                return mName;
            }
            set
            {
                mName = value;
            }
        }

        public long Size
        {
            get
            {
                return mSize;
            }
            set
            {
                mSize = value;
            }
        }

        public Guid BinaryFileId
        {
            get
            {
                return mBinaryFileId;
            }
            set
            {
                mBinaryFileId = value;
            }
        }

        public EmailAttachmentMsg()
        {
        }
    }
}
