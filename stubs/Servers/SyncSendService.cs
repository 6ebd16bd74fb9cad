// Stands in for the cluster's Google / Microsoft 365 mail sending (PELDEBEX.ServerCluster.Sync.Integration),
// which needs the accounts' sign-in services: it only logs the account and the file.
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Sync.Integration
{
    public interface ISyncAccountEmailSendService
    {
        Task SendEmail(Guid accountId, string emlFilePath);
    }

    public class SyncAccountEmailSendLog : ISyncAccountEmailSendService
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(typeof(SyncAccountEmailSendLog));

        public Task SendEmail(Guid accountId, string emlFilePath)
        {
            Logger.LogInformation("Sync account {AccountId} would send {File}", accountId, emlFilePath);
            return Task.CompletedTask;
        }
    }
}
