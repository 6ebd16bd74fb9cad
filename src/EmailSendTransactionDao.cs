/*
 * Keeps email send transaction records in a JSON file in the mailbox's outgoing folder. The file
 * is loaded on first use and rewritten when a status is saved. Get returns the stored record for a
 * file name, or a fresh unstored record with status None. SaveOrUpdate registers the record, drops
 * it once the status has the Completed flag, copies success statuses onto it, and writes the list
 * back. One lock guards the list and the loaded flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Json;

namespace PELDEBEX.ServerCluster.Email.Gateway {
	public class EmailSendTransactionDao : IEmailSendTransactionDao {
		private readonly object _locker;
		private readonly string _filename;
		private bool _loaded;
		private List<EmailSendTransactionEntity> _list;
		public EmailSendTransactionDao(IMailBox mailBox) {
			_locker = new object();
			_filename = Path.Combine(mailBox.Outgoing, "EmailSendTransaction.json");
			_loaded = false;
		}

		/// <summary>
		/// Goes through Get, which loads the list on first use, so _list is never null past that
		/// call.
		/// </summary>
		public void SaveOrUpdate(EmailSendTransactionEntity emailSendTransactionEntity) {
			using (TimedLock.Lock(_locker)) {
				//create if necessary, and persistent entity
				EmailSendTransactionEntity entity = Get(emailSendTransactionEntity.Filename);
				// Contains compares file name and status. A record returned from the list matches
				// itself, while a fresh None record is one Get found no entry for.
				if (!_list.Contains(entity)) {
					_list.Add(entity);
				}
				// With status None the record is added in memory only and the file is not written.
				if (emailSendTransactionEntity.Status == EmailSendTransactionStatus.None) {
					return;
				}
				// The Completed flag wins over any success flag set with it, and removal ends
				// tracking for that file.
				if ((emailSendTransactionEntity.Status & EmailSendTransactionStatus.Completed) > 0) {
					_list.Remove(entity);//entity is guranteed already in _list, so it will not assert false
				}
				else if ((emailSendTransactionEntity.Status & EmailSendTransactionStatus.SmtpSuccess) > 0 ||
				         (emailSendTransactionEntity.Status & EmailSendTransactionStatus.ImapSuccess) > 0 ||
				         (emailSendTransactionEntity.Status & EmailSendTransactionStatus.GmailSuccess) > 0) {
					// A status with neither Completed nor a success flag is not copied, although
					// the file is still rewritten.
					entity.Status = emailSendTransactionEntity.Status;
				}
				Save();
			}
		}

		/// <summary>
		/// File names are matched with case-sensitive string equality. A miss returns a new record
		/// that is not added to the list.
		/// </summary>
		public EmailSendTransactionEntity Get(string filename) {
			using (TimedLock.Lock(_locker)) {
				Load();
				foreach (EmailSendTransactionEntity entity in _list) {
					if (entity.Filename == filename) {
						return entity;
					}
				}
				return new EmailSendTransactionEntity(filename);
			}
		}

		private void Save() {
			_list.ToJsonFile(_filename);
		}
		private void Load() {
			if (_loaded) {
				return;
			}
			if (File.Exists(_filename)) {
				try {
					_list = _filename.FromJsonFile<List<EmailSendTransactionEntity>>();
				}
				catch (Exception) {
					_list = null;

				}
			}
			if (_list == null) {
				_list = new List<EmailSendTransactionEntity>();
			}

			_loaded = true;
		}
	}
}
