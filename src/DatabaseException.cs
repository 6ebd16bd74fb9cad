using System;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    /// <summary>
    /// Database exception
    /// </summary>
    [Serializable]
    public class DatabaseException : ApplicationException
    {
        #region Default Constructors
        

        /// <summary>
        /// Default Constructor
        /// </summary>
        public DatabaseException()
        {
        }


        /// <summary>
        /// Constructor initialized with message
        /// </summary>
        /// <param name="message">exception message</param>
        public DatabaseException(string message)
            : base(message)
        {
        }


        /// <summary>
        /// Constructor initialized with exception
        /// </summary>
        /// <param name="message">exception message</param>
        /// <param name="inner">inner exception</param>
        public DatabaseException(string message, Exception inner)
            : base(message, inner)
        {
        }

        #endregion
    }
}
