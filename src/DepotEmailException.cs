/*
 * Defines a serializable application exception with the usual three constructors: empty, message
 * only, and message with an inner exception.
 */
using System;
using PELDEBEX.Utils.Mail;

namespace PELDEBEX.ServerCluster.Email.Gateway {
	[Serializable]
	public class DepotEmailException : ApplicationException {
		public DepotEmailException() { }

		public DepotEmailException(string message) : base(message) { }

		public DepotEmailException(string message, System.Exception inner)
			: base(message, inner) {}
	}
}
