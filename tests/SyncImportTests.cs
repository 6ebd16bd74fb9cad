/*
 * Covers two inputs to the gateway. Zip files left in the Sync folder are unpacked by the sync
 * observer into Incoming, or moved to Invalid if they are not valid zips. Uploaded archives under
 * Import are extracted by the import processor and stored as mails of the user named by the
 * archive file. The import tests read progress notices and client notices back from the shared
 * log, where each notice appears as a line "Message <type> to [<ids>]: <content>". That makes
 * every check on counts and states a plain text search.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using PELDEBEX.ServerCluster.Email.Gateway;
using Xunit;

namespace EmailGateway.Tests
{
    public class SyncImportTests
    {
        [Fact]
        public void SyncZipIsUnpackedIntoIncomingAndABadZipGoesToInvalid()
        {
            using (var gateway = new TestGateway())
            {
                var box = gateway.MailBox;
                var source = Path.Combine(gateway.Root, "zip-src");
                TestGateway.Drop(source, TestGateway.Mail(TestGateway.ContactAddress, TestGateway.UserAddress, "One"), "one.eml");
                TestGateway.Drop(source, TestGateway.Mail(TestGateway.ContactAddress, TestGateway.UserAddress, "Two"), "two.eml");
                var zip = Path.Combine(box.Sync, "batch.zip");
                // The zip holds the two .eml files at its top level, and the asserts below expect
                // them by those names in Incoming.
                ZipFile.CreateFromDirectory(source, zip);
                File.WriteAllText(Path.Combine(box.Sync, "bad.zip"), "not a zip archive");

                // Only the observer is started, so mails unpacked into Incoming are not stored;
                // the test looks at files alone.
                gateway.Program.SyncFolderObserver.Start();
                try
                {
                    Assert.True(TestGateway.WaitFor(() => File.Exists(Path.Combine(box.Invalid, "bad.zip"))
                        && File.Exists(Path.Combine(box.Incoming, "one.eml")) && File.Exists(Path.Combine(box.Incoming, "two.eml"))));
                    Assert.True(TestGateway.WaitFor(() => !File.Exists(zip), 5));
                    // Both zips must be gone from Sync: the good one after unpacking, the bad one
                    // moved to Invalid.
                    Assert.Empty(Directory.GetFileSystemEntries(box.Sync));
                    Assert.Contains("Subject: Two", File.ReadAllText(Path.Combine(box.Incoming, "two.eml")));
                }
                finally
                {
                    // The observer is stopped here because the gateway itself was never started,
                    // so its Dispose would not stop it.
                    gateway.Program.SyncFolderObserver.Stop();
                }
            }
        }

        [Fact]
        public void ImportStoresEachMailAndSendsProgressAndBatchedClientNotices()
        {
            using (var gateway = new TestGateway())
            {
                // One mail more than a NewEmailMessageCount (20) batch, so the notices come in two sends.
                const int mails = 22;
                var archive = Archive(gateway, mails);
                // Another user's upload waiting in the same folder stays there.
                var waiting = Path.Combine(Path.GetDirectoryName(archive), Guid.NewGuid() + ".tmp");
                File.Copy(archive, waiting);
                // The deliverer is started so notices reach the message server and its log lines;
                // ProcessEmail itself runs on this thread.
                gateway.Program.MessageDeliver.Start();

                gateway.Program.ImportProcessor.ProcessEmail(archive);

                Assert.Equal((long)mails, gateway.Count("select count(*) from Emails where OwnerId = @p0", gateway.UserId));
                // Only the waiting copy remains, so the processed archive was removed from its
                // folder.
                Assert.Equal(new[] { waiting }, Directory.GetFileSystemEntries(Path.GetDirectoryName(archive)));
                // The Import folder keeps just the archive's own folder, so no extraction folder
                // made during the import is left.
                Assert.Single(Directory.GetFileSystemEntries(gateway.MailBox.Import));
                // The user's import task is no longer registered once processing returns.
                Assert.False(ImportManager.Instance.CheckTask(gateway.UserId));
                Assert.True(TestGateway.WaitFor(() => Notices(gateway.UserId, "NewEmailImport")
                    .Any(n => n.Contains("\"Message\":\"Finished\"") && n.Contains("\"Successful\":" + mails) && n.Contains("\"Failed\":0")), 10));
                Assert.Contains(Notices(gateway.UserId, "NewEmailImport"), n => n.Contains("Extracting your archive"));
                Assert.True(TestGateway.WaitFor(() => Notices(gateway.UserId, "NewEmailClient").Length == 2, 10));
                // Each stored mail appears as one ItemNew entry, so summed over the two client
                // notices the count must be 22.
                Assert.Equal(mails, Notices(gateway.UserId, "NewEmailClient").Sum(n => Regex.Matches(n, "\"ItemNew\":\\{").Count));
            }
        }

        [Fact]
        public void CancelStopsARunningImportWithCancelled()
        {
            using (var gateway = new TestGateway())
            {
                const int mails = 22;
                var archive = Archive(gateway, mails);
                gateway.Program.MessageDeliver.Start();
                var import = new Thread(() => gateway.Program.ImportProcessor.ProcessEmail(archive));
                import.Start();
                // Cancelled as soon as the extraction folder appears, while the archive is extracted.
                Assert.True(SpinWait.SpinUntil(() => Directory.GetDirectories(gateway.MailBox.Import).Length > 1, 20000));
                gateway.Program.Importer.Cancel(gateway.UserId);
                // The import thread must return within 30 seconds of the cancel.
                Assert.True(import.Join(TimeSpan.FromSeconds(30)));

                Assert.True(gateway.Count("select count(*) from Emails") < mails);
                Assert.True(TestGateway.WaitFor(() => Notices(gateway.UserId, "NewEmailImport")
                    .Any(n => n.Contains("\"Message\":\"Cancelled\"") && n.Contains("\"Complete\":true")), 10));
                Assert.DoesNotContain(Notices(gateway.UserId, "NewEmailImport"), n => n.Contains("\"Message\":\"Finished\""));
                // After a cancel, the archive's whole folder is removed along with the archive.
                Assert.False(Directory.Exists(Path.GetDirectoryName(archive)));
            }
        }

        [Theory]
        [InlineData("not-a-user-id.tmp")]
        [InlineData("0f8fad5b-d9cb-469f-a165-70867728950e.zip")]
        public void ImportLeavesAnArchiveWithoutAGuidTmpNameUntouched(string name)
        {
            using (var gateway = new TestGateway())
            {
                // Only the file name differs from a normal import: one name is not a GUID, the
                // other is a GUID without the .tmp extension.
                var archive = Archive(gateway, 1, name);

                gateway.Program.ImportProcessor.ProcessEmail(archive);

                Assert.True(File.Exists(archive));
                // The Import folder still holds just the archive's folder, so no extraction folder
                // was made or left.
                Assert.Single(Directory.GetFileSystemEntries(gateway.MailBox.Import));
                Assert.Equal(0L, gateway.Count("select count(*) from Emails"));
            }
        }

        /// <summary>A zip of mails to the user (From the contact, marked with the user's id), as Import/&lt;folder&gt;/name.</summary>
        private static string Archive(TestGateway gateway, int mails, string name = null)
        {
            // Source mails go into a fixed folder under Root, which each test fills only once.
            var source = Path.Combine(gateway.Root, "archive-src");
            for (var i = 0; i < mails; i++)
            {
                TestGateway.Drop(source, TestGateway.Mail(TestGateway.ContactAddress, TestGateway.UserAddress, "Imported " + i, "Hello",
                    "X-PELDEBEX-UserId: " + gateway.UserId));
            }
            // Each archive sits in its own new GUID-named folder under Import, and that is the
            // layout ProcessEmail is handed.
            var folder = Path.Combine(gateway.MailBox.Import, Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            // By default the file is named after the user's id plus .tmp, and the tests expect the
            // import to store the mails for that user; the theory test passes other names.
            var file = Path.Combine(folder, name ?? gateway.UserId + ".tmp");
            ZipFile.CreateFromDirectory(source, file);
            return file;
        }

        /// <summary>
        /// Matches by prefix on the notice type and on a recipient list holding just this user.
        /// </summary>
        private static string[] Notices(Guid userId, string type) =>
            TestGateway.Log.Lines.Where(l => l.StartsWith("Message " + type + " to [" + userId + "]")).ToArray();
    }
}
