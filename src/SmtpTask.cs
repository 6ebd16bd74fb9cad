/*
 * Groups a cancellation token source with a start time as a plain mutable pair that has no logic
 * of its own.
 */
using System.Threading;

namespace PELDEBEX.ServerCluster.Email.Gateway {
	public class SmtpTask {
		private CancellationTokenSource _cancellation;
		public CancellationTokenSource CancellationTokenSource {
			get {
				return _cancellation;
			}
			set {
				_cancellation = value;
			}
		}

		private System.DateTime _startTime;
		public System.DateTime StartTime {
			get {
				return _startTime;
			}
			set {
				_startTime = value;
			}
		}

	}
}
