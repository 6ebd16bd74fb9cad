using System;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
	/// <summary>
	/// Serializable so the exception can cross remoting or app-domain boundaries; it derives from
	/// ApplicationException, so handlers catching that type also catch this one.
	/// </summary>
	[Serializable()]
	public class InvalidEmailException : System.ApplicationException
	{
        /// <summary>
        /// Zero-argument Constructor
        /// </summary>
        /// <remarks>
        /// This should never be called directly by a client
        /// unless he knows exactly what he's doing
        /// </remarks>
		public InvalidEmailException() : base()
		{
		}

        /// <summary>
        /// InvalidEmailException With Message Constructor
        /// </summary>
        /// <param name="message"></param>
		public InvalidEmailException(string message) : base(message)
		{
		}

        /// <summary>
        /// InvalidEmailException With Message and Inner Exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="inner"></param>
		public InvalidEmailException(string message, System.Exception inner) : base(message, inner)
		{
		}
	}
}
