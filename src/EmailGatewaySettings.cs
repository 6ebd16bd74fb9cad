/*
 * Reads the client notification queue path and a new-email message count from app settings once,
 * at construction, into read-only properties.
 */
using System;
using System.Configuration;
using PELDEBEX.ServerCluster.Server.Config;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
  public class EmailGatewaySettings : IEmailGatewaySettings
  {
    #region private class members

    private readonly IConfigurationManager _configurationManager;

    #endregion

    public EmailGatewaySettings(IConfigurationManager cfm)
    {
      _configurationManager = cfm;
      ClientNotifyQueuePath = ConfigurationManager.AppSettings["ClientNotifyQueuePath"];
      // A missing key gives 0 through Convert.ToInt32(null). A non-numeric value throws
      // FormatException and the constructor fails.
      NewEmailMessageCount = Convert.ToInt32(ConfigurationManager.AppSettings["NewEmailMessageCount"]);
    }

    public string ClientNotifyQueuePath { get; private set; }
    public int NewEmailMessageCount { get; private set; }
  }
}
