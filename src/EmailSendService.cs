/*
 * Sends an .eml file through the channel that matches its From address. A matching Google account
 * sends it by that account's id through the sync sender. Failing that, a matching Microsoft 365
 * account is used the same way. Otherwise the path goes to the gateway sender.
 */
using System;
using System.Threading.Tasks;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Email.Gateway;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;
using PELDEBEX.ServerCluster.Email.Item;
using PELDEBEX.ServerCluster.Email.Interface;
using PELDEBEX.ServerCluster.Module;
using PELDEBEX.ServerCluster.Server;
using PELDEBEX.ServerCluster.Sync.Integration;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Json;
using PELDEBEX.Utils.Mail;

namespace PELDEBEX.ServerCluster.Email.Gateway {
	public class EmailSendService : IEmailSendService {
		private readonly IEmailGatewaySending _emailGatewaySending;
		private readonly ISyncAccountEmailSendService _syncAccountEmailSendService;
		private readonly IGoogleAccountService _googleAccountService;

		private readonly IMicrosoft365AccountService _microsoft365AccountService;

		public EmailSendService(IEmailGatewaySending emailGatewaySending, ISyncAccountEmailSendService syncAccountEmailSendService,
			IGoogleAccountService googleAccountService,
			IMicrosoft365AccountService microsoft365AccountService) {
			this._emailGatewaySending = emailGatewaySending;
			this._syncAccountEmailSendService = syncAccountEmailSendService;
			this._googleAccountService = googleAccountService;
			this._microsoft365AccountService = microsoft365AccountService;
		}

		#region IEmailSendService Members

		public async Task SendEmail(string emlFilePath) {
			// The message is opened only to read the sender, but it stays open until the chosen
			// sender has finished.
			using(MailMessage emailMessage = new MailMessage(emlFilePath)) {

				string fromAddress = emailMessage.FromAddress;
				GoogleAccount googleAccount = this._googleAccountService.FindByEmailAddress(fromAddress);
				Microsoft365Account oauthAccount = this._microsoft365AccountService.FindByEmailAddress(fromAddress);
				// Both account lookups run before either result is checked, so Google takes
				// precedence when an address matches both.
				if(googleAccount != null) {
					await this._syncAccountEmailSendService.SendEmail(googleAccount.Id, emlFilePath);
					return;
				}
				if (oauthAccount != null) {
					await this._syncAccountEmailSendService.SendEmail(oauthAccount.Id, emlFilePath);
					return;
				}
				this._emailGatewaySending.Send(emlFilePath);
			}
		}

		#endregion


	}
}
