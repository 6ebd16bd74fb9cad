using System;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    /// <summary>
    /// A mail file left in the Invalid, Exception or Unknown folder.
    /// </summary>
    [Serializable]
    public class InvalidEmail
    {
        public InvalidEmail(string fullPath, string subject, string from, string to, DateTime date)
        {
            FullPath = fullPath;
            Subject = subject;
            From = from;
            To = to;
            Date = date;
        }

        public string FullPath { get; }
        public string Subject { get; }
        public string From { get; }
        public string To { get; }
        public DateTime Date { get; }
    }
}
