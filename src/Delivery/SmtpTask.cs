/*
 * Pairs a cancellation token source with the time an SMTP task started.
 */
using System;
using System.Threading;

namespace PELDEBEX.ServerCluster.Email.Gateway.Delivery
{
    public class SmtpTask
    {
        public CancellationTokenSource CancellationTokenSource { get; set; }

        public DateTime StartTime { get; set; }
    }
}
