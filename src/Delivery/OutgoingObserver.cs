/*
 * Keeps the send queue and the SMTP configuration source; Run reloads all configurations into a
 * map from server name to its maximum concurrency.
 */
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.ServerCluster.Email.Gateway.Interface;

namespace PELDEBEX.ServerCluster.Email.Gateway.Delivery
{
    public class OutgoingObserver
    {
        readonly IEmailSendQueue emailSendQueue;

        readonly ISmtpConfigurationDao smtpConfigurationDao;

        private IDictionary<string, int> queueSize;

        public OutgoingObserver(IEmailSendQueue emailSendQueue, ISmtpConfigurationDao smtpConfigurationDao)
        {
            this.emailSendQueue = emailSendQueue;
            this.smtpConfigurationDao = smtpConfigurationDao;
        }

        internal void Run()
        {
            var configurations = smtpConfigurationDao.LoadAll();
            // ToDictionary throws if two configurations share a server name.
            queueSize = configurations.ToDictionary(key => key.ServerName, value => value.MaxConcurrence);
        }
    }
}
