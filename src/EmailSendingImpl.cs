/*
 * Sends and stages outgoing mail for the gateway. Send(string) reads an .eml file and takes its
 * SMTP settings from the email capture account that matches the sender. It strips an internal
 * header, sends the message, then writes it back with a fresh date and the header restored. The
 * other Send overloads and SendNotificationEmail only build or save messages into the mailbox's
 * outgoing folder, downloading attachments from the file server. SendFailedDeliveryNotify writes a
 * notice into the incoming folder, and MoveToUnDeliverableFolder moves a file aside. Failures are
 * logged and swallowed, except in Send(string), MoveToUnDeliverableFolder and
 * Send(MessageEventArgs).
 */
using System.Text;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Email.Gateway;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;
using PELDEBEX.ServerCluster.Server;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Json;
using PELDEBEX.Utils.Mail;
using Exception = System.Exception;
using DateTime = System.DateTime;
using System;
using System.Collections.Generic;
using System.IO;
using PELDEBEX.Utils.Collection;
using PELDEBEX.ServerCluster.Email.Item;
using PELDEBEX.ServerCluster.Module;

namespace PELDEBEX.ServerCluster.Email.Gateway {
	public class EmailSendingImpl : MarshalByRefObject, IEmailSending, IEmailGateway, IEmailGatewaySending {
		private static readonly ILogger _logger = AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);
		private readonly IEmailDao _emailDao;
		private readonly IFileServerDelegate _fileServerDelegate;
		private readonly IMailBox _mailBox;
		private readonly IMailMessageUtils _mailMessageUtils;

		public EmailSendingImpl(IFileServerDelegate fileServerDelegate, IEmailDao emailDao, IMailBox mailBox, IMailMessageUtils mailMessageUtils) {
			this._emailDao = emailDao;
			this._mailBox = mailBox;
			this._mailMessageUtils = mailMessageUtils;
			_fileServerDelegate = fileServerDelegate;
		}

		#region IEmailSending Members

		/// <summary>
		/// A null subject falls back to a fixed alert subject. The message goes through
		/// Send(MailMsgShort), so it is saved to the outgoing folder rather than sent over SMTP
		/// here.
		/// </summary>
		public void SendNotificationEmail(string from, string to, string subject, string body, bool html) {
			MailMsgShort mail = new MailMsgShort {
				From = from,
				To = to,
				Subject = subject ?? "CalnoRix Alert",
				Body = body,
				EmailBodyType = html ? EmailBodyType.Html : EmailBodyType.PlainText
			};
			Send(mail);
		}

		/// <summary>
		/// Unlike the other overloads, this one sends directly over SMTP and lets send errors reach
		/// the caller.
		/// </summary>
		public void Send(string emailFile) {
			if(!File.Exists(emailFile)) {
				throw new ApplicationException(string.Format(GatewayConstants.ErrorEmailFileNotExist, emailFile));
			}

			using MailMessage emailMessage = new MailMessage(emailFile);
			if(string.IsNullOrWhiteSpace(emailMessage.From)) {
				// A missing sender gets an empty address with a placeholder display name.
				emailMessage.SetFrom("", GatewayConstants.UnknownVoicemailMachineUser);
			}
			string fromAddress = emailMessage.FromAddress;
			using(MailBeeSmtp mailBeeSmtp = new MailBeeSmtp()) {
				EmailAccount account = null;
				if(fromAddress != null) {
					account = this._emailDao.GetEmailCaptureAccount(fromAddress);
				}

				// When no capture account matches, no host, port, credentials or TLS flags are set
				// on the SMTP client here.
				if(account != null) {
					SmtpServer smtpServer = account.OutgoingServer;
					if(smtpServer.RequireAuthentication) {
						string username;
						string password;
						// With UseIncomingAccount the incoming login is reused for SMTP. Otherwise
						// the separate outgoing credentials are used.
						if(smtpServer.UseIncomingAccount) {
							username = account.Username;
							password = account.Password;
						}
						else {
							username = account.OutgoingUsername;
							password = account.OutgoingPassword;
						}
						mailBeeSmtp.SmtpHost = smtpServer.Name;
						mailBeeSmtp.SmtpPort = smtpServer.Port;
						// Implicit SSL and STARTTLS map to two separate flags. Any other mode
						// leaves both false.
						mailBeeSmtp.SmtpSSL = smtpServer.SslMode == SslStartupMode.UseImplicitSsl;
						mailBeeSmtp.SmtpTSL = smtpServer.SslMode == SslStartupMode.UseStartTls;
						mailBeeSmtp.SmtpUsername = username;
						mailBeeSmtp.SmtpPassword = password;
					}
					else {
						mailBeeSmtp.SmtpHost = smtpServer.Name;
						mailBeeSmtp.SmtpPort = smtpServer.Port;
						mailBeeSmtp.SmtpSSL = smtpServer.SslMode == SslStartupMode.UseImplicitSsl;
						mailBeeSmtp.SmtpTSL = smtpServer.SslMode == SslStartupMode.UseStartTls;
						mailBeeSmtp.SmtpUsername = null;
						mailBeeSmtp.SmtpPassword = null;
					}
					mailBeeSmtp.AuthMethods = account.OutgoingServer.AuthenticationMethod;
				}
				
				//be current
				emailMessage.Date = DateTime.UtcNow;

				
				// MWI line "!xxx, xxx" is used for notification(MWI Event/Call) purpose, we should remove before sending email to internet
				string mwiHeaderName = InternalEmailHeaderType.GetHeaderName(EmailHeaderType.Lines);
				// The value is read before removal so it can be put back after the send. If the
				// send throws, the header is neither restored nor saved, and the file stays
				// unchanged.
				string mwiHeaderValue = emailMessage.GetHeader(mwiHeaderName);
				emailMessage.RemoveHeader(mwiHeaderName);

				mailBeeSmtp.Send(emailMessage);
				_logger.LogDebug(GatewayConstants.MessageSentToSmtpServer + emailMessage.Subject + GatewayConstants.TimeStamp);

				// A blank or missing value is not re-added.
				if (!string.IsNullOrWhiteSpace(mwiHeaderValue)) {
					emailMessage.AddHeader(mwiHeaderName, mwiHeaderValue, true);
				}
			}

			// The file is overwritten with the updated message, so a later read sees the new date.
			emailMessage.Save(emailFile);
		}

		#endregion

		#region IEmailGatewaySending Members

		/// <summary>
		/// This overload only saves the message to the outgoing folder. A save error is logged and
		/// the caller is not told.
		/// </summary>
		public void Send(IGatewayMailMessage gatewayMailMessage) {
			try {
				string file = gatewayMailMessage.SaveToDirectory(_mailBox.Outgoing);
					_logger.LogDebug(GatewayConstants.MessageSuccessfullySavedToOutgoingEmailDirectory, file);
			}
			catch(Exception ex) {
				_logger.LogError(ex, GatewayConstants.ErrorSavingMessageToOutgoingDirectory);
			}
		}

		#endregion
		


		/// <summary>
		/// Tags the original file with the delivery-failed header, then builds a new message from
		/// and to the original sender. The new message carries the failure text in its body and the
		/// original as an attachment named after its subject. It is marked as inbound and saved to
		/// the incoming folder, and any failure is only logged.
		/// </summary>
		public void SendFailedDeliveryNotify(string file, string errorMessage) {
			try {
				_mailMessageUtils.AddHeader(file, EmailHeaderType.EmailNotifyDeliveryFailed, true.ToString());

				string fromName, fromAddress, toFriendlyString, subject;
				// The original is read in its own using block, so it is released before being
				// attached below.
				using(MailMessage emailMessage = new MailMessage(file)) {
					fromName = emailMessage.FromName;
					fromAddress = emailMessage.FromAddress;
					toFriendlyString = emailMessage.ToFriendlyString;
					subject = emailMessage.Subject;
				}

				using MailMessage mail = new MailMessage();
				mail.SetFrom(fromAddress, fromName);
				mail.Subject = GatewayConstants.SubjectFailedDeliverRequest + subject;
				mail.AddTo(fromAddress, fromName);
				mail.AddAttachment(file, subject + GatewayConstants.EmlExtension);
				// A new Guid plus the machine name makes each notice's Message-ID unique.
				mail.MessageId = string.Format(GatewayConstants.MessageIdPattern, Guid.NewGuid(), Environment.MachineName);
				StringBuilder sbBody = new StringBuilder();
				sbBody.AppendLine(GatewayConstants.EmailFormatTo);
				sbBody.AppendLine(toFriendlyString);
				sbBody.AppendLine();
				sbBody.AppendLine(GatewayConstants.EmailFormatFrom);
				sbBody.AppendLine(GatewayConstants.EmailFormatXPopMan);
				sbBody.AppendLine(GatewayConstants.EmailFormatSubject);
				sbBody.AppendLine();
				sbBody.Append(errorMessage);
				mail.BodyPlainText = sbBody.ToString();
				mail.AddHeader(EmailHeaderType.XFrom, fromAddress, true);
				mail.AddHeader(EmailHeaderType.Direction, EmailDirection.In.ToString(), true);
				mail.SaveToDirectory(_mailBox.Incoming);
			}
			catch(Exception ex) {
				_logger.LogError(ex, GatewayConstants.FailedToProcessDeliverFailedMessage);
			}
		}


		/// <summary>
		/// The file keeps its name in the undeliverable folder. File.Move throws if a file with
		/// that name already exists there, and the exception goes to the caller.
		/// </summary>
		public void MoveToUnDeliverableFolder(string file) {
			// Server may be restarted in this moment, so we can not catch this exception		
			string unDeliverableFileName = Path.Combine(_mailBox.UnDeliverable, Path.GetFileName(file));
			File.Move(file, unDeliverableFileName);
		}
		

		/// <summary>
		/// The message content must be JSON for a MailMsgShort. Parse errors here are not caught.
		/// </summary>
		public void Send(MessageEventArgs args) {
			MailMsgShort mailmsgShort = JsonUtils.FromJson<MailMsgShort>(args.MessageContent);
			Send(mailmsgShort);
		}

		/// <summary>
		/// Downloads each attachment, renames it in a temp folder, and saves the message to the
		/// outgoing folder.
		/// </summary>
		public void Send(MailMsgShort mailmsgShort) {
			var mail = new MailMessage();
			var attachmentList = new List<string>();
			try {
				mail.Subject = mailmsgShort.Subject;
				mail.SetFrom(mailmsgShort.From, null);
				mail.AddTo(mailmsgShort.To, "");
				if(mailmsgShort.EmailBodyType == EmailBodyType.Html) {
					mail.BodyHtmlText = mailmsgShort.Body;
				}
				else {
					mail.BodyPlainText = mailmsgShort.Body;
				}
				// Only regular attachments are numbered, while inline files are all named Inline.
				// For example, an inline .png and two .pdf attachments become Inline.png,
				// Attachment1.pdf and Attachment2.pdf, each in its own temp folder.
				int attachmentIndex = 1;
				foreach(MailMsgAttachment attachment in mailmsgShort.Attachments) {
					string filePathName = _fileServerDelegate.Download(attachment.BinaryFileId);
					string attachmentFileName = string.Empty;
					// Each file is renamed in a new temp folder of its own, so two inline files with
					// the same extension do not collide on the move.
					string tempFolder = Disk.GetTempFolder("Email");
					Directory.CreateDirectory(tempFolder);
					if(attachment.FileType == OutgoingEmailAttachmentType.Inline) {
						attachmentFileName = string.Format("{0}{1}{2}{3}", tempFolder, Path.DirectorySeparatorChar, "Inline", Path.GetExtension(filePathName));
						File.Move(filePathName, attachmentFileName);
					}
					else if(attachment.FileType == OutgoingEmailAttachmentType.Attachment) {
						string fileWithoutExtension = string.Format("Attachment{0}", attachmentIndex);
						attachmentFileName = string.Format("{0}{1}{2}{3}", tempFolder, Path.DirectorySeparatorChar, fileWithoutExtension, Path.GetExtension(filePathName));
						attachmentIndex++;
						File.Move(filePathName, attachmentFileName);
					}
					// The path is recorded before AddAttachment, so the finally block still
					// deletes this folder if anything after the move fails.
					attachmentList.Add(attachmentFileName);
					mail.AddAttachment(attachmentFileName, Path.GetFileName(attachmentFileName));
				}
				mail.SaveToDirectory(_mailBox.Outgoing);

		
			}
			catch(Exception ex) {
				_logger.LogError(ex, GatewayConstants.ErrorSavingMessageToOutgoingDirectory);
			}
			finally {
				// Each attachment's own temp folder is deleted, on success or failure, once the
				// message is released.
				mail.Dispose();
				foreach(string attachment in attachmentList) {
					Disk.DeleteAllFiles(Path.GetDirectoryName(attachment),true);
				}
			}			
		}

		#region MarshalByRefObject members
		/// <summary>
		/// Returning null gives this remoting object a lease that never expires, so it is not
		/// collected while clients hold references to it.
		/// </summary>
		public override object InitializeLifetimeService() {
			return null;
		}
		#endregion
	}
}
