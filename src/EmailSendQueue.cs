/*
 * Holds email file names waiting to be sent, grouped first by server name and then by email
 * address, with one priority queue per address. Enqueue files a name under its server and address
 * and records an optional error message for it. Dequeue, for one server, picks the next address in
 * round-robin order and takes a file from that address's queue, handing back the stored error
 * message. The four dictionaries form one shared state guarded by a single lock. Server and file
 * names compare case-insensitively, while addresses within a server compare case-sensitively.
 */
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Core;
using PELDEBEX.ServerCluster.Email.Interface;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;
using PELDEBEX.ServerCluster.Server;
using PELDEBEX.Utils.Mail;
using PELDEBEX.Utils.Common;
using Exception = System.Exception;
using System;
using System.Collections.Generic;
using PELDEBEX.Utils.Collection;
using System.Threading;

namespace PELDEBEX.ServerCluster.Email.Gateway {
	public class EmailSendQueue : IEmailSendQueue {
		private readonly IDictionary<string, string> _fileAndErrorMessageDictionary;
		private readonly object _lockerQueue;
		private readonly IDictionary<string, IList<string>> _serverEmailAddressListDirectory;
		private readonly IDictionary<string, IDictionary<string, PriorityQueue<string, int>>> _serverEmailAddressEmailFileDictionary;
		private readonly IDictionary<string, int> _serverEmailAddressIndexDictionary;
		public EmailSendQueue() {
			_fileAndErrorMessageDictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			_lockerQueue = new object();
			_serverEmailAddressListDirectory = new Dictionary<string, IList<string>>(StringComparer.OrdinalIgnoreCase);
			_serverEmailAddressEmailFileDictionary = new Dictionary<string, IDictionary<string, PriorityQueue<string, int>>>(StringComparer.OrdinalIgnoreCase);
			_serverEmailAddressIndexDictionary = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// The stored index is the address served last, so the search starts one past it and wraps
		/// around, trying each address at most once. For example, with addresses [a, b, c] and a
		/// stored index of 2, it starts at (2+1)%3 = 0. If a's queue is empty it tries b and then
		/// c. When no queue has a file, it returns null with priority 0 and a null error message.
		/// </summary>
		public string Dequeue(string serverName, out int priority, out string errorMessage) {
			if (string.IsNullOrWhiteSpace(serverName)) {
				throw new ArgumentOutOfRangeException("serverName", EmailConstants.ServerNameCanNotBeNullOrEmpty);
			}
			priority = 0;
			errorMessage = null;
			
			using (TimedLock.Lock(_lockerQueue)) {
				IDictionary<string, PriorityQueue<string, int>> emailAddressEmailFileDictionary;
				IList<string> emailAddressList;
			
				if (_serverEmailAddressEmailFileDictionary.TryGetValue(serverName, out emailAddressEmailFileDictionary) &&
				    _serverEmailAddressListDirectory.TryGetValue(serverName, out emailAddressList)) {
					int emailAddressListIndexCandidate;
					if (_serverEmailAddressIndexDictionary.TryGetValue(serverName, out emailAddressListIndexCandidate)) {
						// The list is created only together with its first address and never
						// shrinks, so Count is at least 1 here. The modulo also keeps the index in
						// range if the list has grown since it was stored.
						emailAddressListIndexCandidate = (emailAddressListIndexCandidate + 1) % emailAddressList.Count; //round-robin scheduling
					} else {
						emailAddressListIndexCandidate = 0;
					}
					//tranverse all emailAddressEmailFileDictionary while one at least one of them have email file to dequeue
					for (int j = 0; j < emailAddressList.Count; j++) {
						PriorityQueue<string, int> emailFileList;
						// Addresses are never removed from the list once their queues run dry, so
						// empty queues are skipped here rather than pruned.
						if (emailAddressEmailFileDictionary.TryGetValue(emailAddressList[emailAddressListIndexCandidate], out emailFileList) && emailFileList.Count > 0) {
							string fileName = emailFileList.Dequeue(out priority);
							// Removing the entry also frees the file name, so the same file can be
							// enqueued again after it has been dequeued.
							if (_fileAndErrorMessageDictionary.TryGetValue(fileName, out errorMessage)) {
								_fileAndErrorMessageDictionary.Remove(fileName);
							}
							// The index is stored only when a file is returned, so a call that
							// finds nothing leaves the rotation where it was.
							_serverEmailAddressIndexDictionary[serverName] = emailAddressListIndexCandidate;
							return fileName;
						} else {
							emailAddressListIndexCandidate = (emailAddressListIndexCandidate + 1) % emailAddressList.Count;
						}
					}
					

				}
			}
			
			return null;
		}

		/// <summary>
		/// A file name that is still queued under any server is silently ignored, together with its
		/// new error message and priority. The check is case-insensitive.
		/// </summary>
		public void Enqueue(string serverName, string emailAddress, string fileName, string errorMessage = null, int priority = 0) {
			if (string.IsNullOrWhiteSpace(serverName)) {
				throw new ArgumentOutOfRangeException("serverName", EmailConstants.ServerNameCanNotBeNullOrEmpty);
			}
			if (string.IsNullOrWhiteSpace(emailAddress))
			{
				throw new ArgumentOutOfRangeException("emailAddress", EmailConstants.EmailAddressCanNotBeNullOrEmpty);
			}
			if (string.IsNullOrWhiteSpace(fileName)) {
				throw new ArgumentOutOfRangeException("fileName", EmailConstants.FileNameCanNotBeNullOrEmpty);
			}
			using (TimedLock.Lock(_lockerQueue)) {
				if (_fileAndErrorMessageDictionary.ContainsKey(fileName)) {
					return;
				}
				//1. server name
				IDictionary<string, PriorityQueue<string, int>> emailAddressEmailFileDictionary;
				if(!_serverEmailAddressEmailFileDictionary.TryGetValue(serverName, out emailAddressEmailFileDictionary)) {
					emailAddressEmailFileDictionary = new Dictionary<string, PriorityQueue<string, int>>();
					_serverEmailAddressEmailFileDictionary.Add(serverName, emailAddressEmailFileDictionary);
				}
				//2. email address
				PriorityQueue<string, int> emailFileList;
				if(!emailAddressEmailFileDictionary.TryGetValue(emailAddress, out emailFileList)) {
					emailFileList = new PriorityQueue<string, int>();
					emailAddressEmailFileDictionary.Add(emailAddress, emailFileList);
				}
				//3. file and error message
				emailFileList.Enqueue(fileName, priority);
				// The dictionary doubles as the set of queued file names, and a null error message
				// is stored as is. The early return above keeps Add from throwing on a duplicate
				// key.
				_fileAndErrorMessageDictionary.Add(fileName, errorMessage);

				IList<string> addressList;
				if(!_serverEmailAddressListDirectory.TryGetValue(serverName, out addressList)) {
					addressList = new List<string>();
					_serverEmailAddressListDirectory.Add(serverName, addressList);
				}
				// The list keeps addresses in the order they were first enqueued, and that order
				// drives the round-robin in Dequeue.
				if (!addressList.Contains(emailAddress)) {
					addressList.Add(emailAddress);
				}
			}
		}
	}
}
