/*
 * Works out the root of the mail folder tree at construction and creates its fixed set of
 * subfolders, all under a Mail folder. A relative root is resolved against the current directory.
 * A missing root, or one that cannot be created, falls back to the current directory itself.
 * Folder checks and creation go through the injected IDirectory, and each path is then exposed
 * read-only through a property.
 */
using Microsoft.Extensions.Logging;
using PELDEBEX.Utils.Common;
using System;
using System.IO;
using System.Reflection;

namespace PELDEBEX.ServerCluster.Email.Gateway
{
	public class MailBox : IMailBox
	{
		private static readonly ILogger _logger = AppLogger.CreateLogger(MethodInfo.GetCurrentMethod()?.DeclaringType);
		private readonly IDirectory _directoryProxy;
		private string myRootPath;
		private string myExceptionPath;
		private string myImportPath;
		private string myIncomingPath;
		private string myInvalidPath;
		private string myOutgoingPath;
		private string myTempPath;
		private string myTnefPath;
		private string myUnDeliverablePath;
		private string myUnknownPath;
		private string mySyncPath;
		private string myClientPath;

		/// <summary>
		/// Init runs here, so a constructed MailBox always has every path set; if a folder cannot
		/// be created, the constructor throws instead.
		/// </summary>
		public MailBox(string mailRoot, IDirectory directoryProxy)
		{
			myRootPath = mailRoot;
			_directoryProxy = directoryProxy;
			Init();
		}

		private void Init()
		{
			//check if rooth path if not existing, then default to the current folder
			if (!string.IsNullOrEmpty(myRootPath) && (myRootPath.Length < 2 || myRootPath.Substring(1, 1) != ":"))
			{
				// Any non-empty root whose second character is not a colon counts as relative:
				// data becomes the current directory joined with data, while C:\mail is kept as
				// given.
				myRootPath = Path.Combine(Environment.CurrentDirectory, myRootPath);
			}
			if (myRootPath != null)
			{
				try
				{
					if (!_directoryProxy.Exists(myRootPath))
					{
						_directoryProxy.CreateDirectory(myRootPath);
					}
				}
				catch (Exception)
				{
					// A root that cannot be checked or created is dropped, so the step below falls
					// back to the current directory.
					myRootPath = null;
				}
			}
			if (myRootPath == null)
			{
				myRootPath = Environment.CurrentDirectory;
			}

			//add the mail folder
			myRootPath = Path.Combine(myRootPath, "Mail");
			_logger.LogInformation("Mail folder:" + myRootPath);
			//create the subfolders
			myIncomingPath = Path.Combine(myRootPath, "Incoming");
			myOutgoingPath = Path.Combine(myRootPath, "Outgoing");
			myInvalidPath = Path.Combine(myRootPath, "Invalid");
			myUnknownPath = Path.Combine(myRootPath, "Unknown");
			myExceptionPath = Path.Combine(myRootPath, "Exceptions");
			myTempPath = Path.Combine(myRootPath, "Temp");
			myTnefPath = Path.Combine(myRootPath, "Tnef");
			myImportPath = Path.Combine(myRootPath, "Import");
			myUnDeliverablePath = Path.Combine(myRootPath, "UnDelivered");
			// Sync is set through its property, which stores into mySyncPath just as the other
			// lines store into their fields.
			Sync = Path.Combine(myRootPath, "Sync");
			myClientPath = Path.Combine(myRootPath, "Client");
			// Any failure while checking or creating a folder is rethrown as an
			// ApplicationException with the cause as inner exception. Folders created before the
			// failure are left in place.
			try
			{
				if (!_directoryProxy.Exists(myRootPath))
				{
					_directoryProxy.CreateDirectory(myRootPath);
				}
				if (!_directoryProxy.Exists(myIncomingPath)) _directoryProxy.CreateDirectory(myIncomingPath);
				if (!_directoryProxy.Exists(myOutgoingPath)) _directoryProxy.CreateDirectory(myOutgoingPath);
				if (!_directoryProxy.Exists(myUnknownPath)) _directoryProxy.CreateDirectory(myUnknownPath);
				if (!_directoryProxy.Exists(myInvalidPath)) _directoryProxy.CreateDirectory(myInvalidPath);
				if (!_directoryProxy.Exists(myExceptionPath)) _directoryProxy.CreateDirectory(myExceptionPath);
				if (!_directoryProxy.Exists(myTempPath)) _directoryProxy.CreateDirectory(myTempPath);
				if (!_directoryProxy.Exists(myTnefPath)) _directoryProxy.CreateDirectory(myTnefPath);
				if (!_directoryProxy.Exists(myImportPath)) _directoryProxy.CreateDirectory(myImportPath);
				if (!_directoryProxy.Exists(myUnDeliverablePath)) _directoryProxy.CreateDirectory(myUnDeliverablePath);
				if (!_directoryProxy.Exists(mySyncPath)) _directoryProxy.CreateDirectory(mySyncPath);
				if (!_directoryProxy.Exists(myClientPath)) _directoryProxy.CreateDirectory(myClientPath);
			}
			catch (Exception ex)
			{
				throw new ApplicationException("Can't create mail folders", ex);
			}

		}

		/// <summary>
		/// The setters are private, and only Sync's is used, so every path stays fixed once Init
		/// has run.
		/// </summary>
		public string Exception {
			get { return myExceptionPath; }
			private set { myExceptionPath = value; }
		}

		public string Import {
			get { return myImportPath; }
			private set { myImportPath = value; }
		}

		public string Incoming {
			get { return myIncomingPath; }
			private set { myIncomingPath = value; }
		}

		public string Invalid {
			get { return myInvalidPath; }
			private set { myInvalidPath = value; }
		}

		public string Outgoing {
			get { return myOutgoingPath; }
			private set { myOutgoingPath = value; }
		}

		public string Temp {
			get { return myTempPath; }
			private set { myTempPath = value; }
		}

		public string Tnef {
			get { return myTnefPath; }
			private set { myTnefPath = value; }
		}

		public string UnDeliverable {
			get { return myUnDeliverablePath; }
			private set { myUnDeliverablePath = value; }
		}

		public string Unknown {
			get { return myUnknownPath; }
			private set { myUnknownPath = value; }
		}

		public string Sync {
			get => mySyncPath;
			private set => mySyncPath = value;
		}
		public string Client {
			get => myClientPath;
			private set => myClientPath = value;
		}
	}
}
