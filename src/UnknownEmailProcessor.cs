/*
 * Moves a mail's message file into the mailbox's unknown folder and otherwise returns the message
 * untouched. The target path is built from a format string filled with that folder, the file's
 * name and the path separator. The file is copied over any existing file there and only then
 * deleted from its source, so a copy that throws leaves the original in place.
 */
using System.IO;
using Microsoft.Extensions.Logging;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Common.Properties;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
    public class UnknownEmailProcessor : IEmailProcessor
    {
        private static readonly ILogger Logger =
            AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);

        private readonly IMailBox _mailBox;

        public UnknownEmailProcessor(IMailBox mailBox)
        {
            _mailBox = mailBox;
        }

        public IGatewayMailMessage ProcessEmail(IGatewayMailMessage gatewayMailMessage)
        {
            Logger.LogDebug(GatewayStrings.MovingUnknownMessage);
            var unknownFileName = string.Format(GatewayStrings.UnknownFileNameFormat, _mailBox.Unknown,
                Path.GetFileName(gatewayMailMessage.Filename), Path.DirectorySeparatorChar);
            File.Copy(gatewayMailMessage.Filename, unknownFileName, true);
            File.Delete(gatewayMailMessage.Filename);
            Logger.LogDebug(GatewayStrings.MovedUnknownMessage);
            return gatewayMailMessage;
        }
    }
}
