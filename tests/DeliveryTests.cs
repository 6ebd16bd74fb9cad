using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PELDEBEX.ServerCluster.Email.Gateway;
using PELDEBEX.Utils.Mail;
using Xunit;

namespace EmailGateway.Tests
{
    public class DeliveryTests
    {
        /// <summary>The user's account on the given SMTP port, with one send slot on its server.</summary>
        private static void Account(TestGateway gateway, int port, bool capture)
        {
            // SSL mode None matches the listener, which only speaks plain text. The capture flag
            // decides whether a sent mail is expected in Emails.
            gateway.Sql("insert into EmailAccounts (Id, OwnerId, EmailAddress, OutgoingServerName, OutgoingPort, OutgoingSslMode, CaptureOutgoingEmail) "
                + "values (@p0, @p1, @p2, '127.0.0.1', @p3, 'None', @p4)", Guid.NewGuid(), gateway.UserId, TestGateway.UserAddress, port, capture ? 1 : 0);
            gateway.Sql("insert into SmtpConfigurations (ServerName, MaxConcurrence) values ('127.0.0.1', 1)");
        }

        /// <summary>
        /// Returns the plain text of the one report whose subject starts with "Undelivered Mail
        /// Returned", or null if there is none. SingleOrDefault throws if there are two.
        /// </summary>
        private static string Report(TestGateway gateway) =>
            Directory.GetFiles(gateway.MailBox.Incoming, "*.eml").Select(f => new MailMessage(f))
                .SingleOrDefault(m => m.Subject.StartsWith("Undelivered Mail Returned"))?.BodyPlainText;

        /// <summary>
        /// The transaction file's text, or null if reading it fails with an IOException, for
        /// example because the file is missing.
        /// </summary>
        private static string Transactions(TestGateway gateway)
        {
            try
            {
                return File.ReadAllText(Path.Combine(gateway.MailBox.Outgoing, "EmailSendTransaction.json"));
            }
            catch (IOException)
            {
                return null;
            }
        }

        [Fact]
        public void OutgoingMailIsSentByTheAccountsServerCapturedAndDeleted()
        {
            using (var smtp = new SmtpListener("250 OK"))
            using (var gateway = new TestGateway())
            {
                Account(gateway, smtp.Port, true);
                // The same address as a Microsoft 365 account makes the first load of accounts fail; the
                // scheduler loads them again once the duplicate is gone.
                var duplicate = Guid.NewGuid();
                gateway.Sql("insert into Microsoft365Accounts (Id, EmailAddress) values (@p0, @p1)", duplicate, TestGateway.UserAddress);
                var file = TestGateway.Drop(gateway.MailBox.Outgoing, TestGateway.Mail(TestGateway.UserAddress, TestGateway.ContactAddress, "Quarterly report"));
                var scheduler = gateway.Program.DeliveryScheduler;
                // Start runs in the background. The 1.5-second pause lets the first load of
                // accounts fail on the duplicate before the row is deleted.
                scheduler.Start();
                Thread.Sleep(1500);
                gateway.Sql("delete from Microsoft365Accounts where Id = @p0", duplicate);

                // Done means the mail file is gone and the transaction file exists without an
                // entry for it. A null from Transactions makes the comparison false, so it counts
                // as not done yet.
                Assert.True(TestGateway.WaitFor(() => !File.Exists(file) && Transactions(gateway)?.Contains(Path.GetFileName(file)) == false, 10));
                scheduler.Stop();
                Assert.Contains(smtp.Messages, m => m.Contains("Subject: Quarterly report"));
                // Capture links the stored email to the sending user through EmailsUsers.
                Assert.Equal(1L, gateway.Count("select count(*) from Emails e join EmailsUsers u on u.EmailId = e.Id "
                    + "where e.Subject = 'Quarterly report' and u.UserId = @p0", gateway.UserId));
                Assert.Empty(Directory.GetFiles(gateway.MailBox.UnDeliverable));
            }
        }

        [Theory]
        [InlineData("From: stranger@example.net\n", "Nonexistent account.")]
        [InlineData("", "Unable to get MailFrom")]
        public void MailFromAnUnknownOrMissingSenderIsUndeliveredWithAReport(string from, string reason)
        {
            using (var gateway = new TestGateway())
            {
                // Built by hand, so the first case has a From address with no account and the
                // second has no From line at all.
                var file = TestGateway.Drop(gateway.MailBox.Outgoing, from + "To: " + TestGateway.ContactAddress + "\nSubject: Lost\n\nHello\n");
                // Init followed by Run does one pass on the test thread, without starting the
                // scheduler.
                gateway.Program.DeliveryScheduler.Init();
                gateway.Program.DeliveryScheduler.Run();

                Assert.False(File.Exists(file));
                Assert.True(File.Exists(Path.Combine(gateway.MailBox.UnDeliverable, Path.GetFileName(file))));
                // The report's body names the reason, which differs between an unknown sender and
                // a missing one.
                Assert.Contains(reason, Report(gateway));
            }
        }

        [Fact]
        public void TenFailedSendsMoveTheMailToUnDeliveredWithTheLastError()
        {
            using (var smtp = new SmtpListener("550 Relaying denied"))
            using (var gateway = new TestGateway())
            {
                Account(gateway, smtp.Port, false);
                var file = TestGateway.Drop(gateway.MailBox.Outgoing, TestGateway.Mail(TestGateway.UserAddress, TestGateway.ContactAddress, "Refused"));
                var undelivered = Path.Combine(gateway.MailBox.UnDeliverable, Path.GetFileName(file));
                var scheduler = gateway.Program.DeliveryScheduler;
                scheduler.Init();

                // Each poll calls Run once more. The 550 reply to MAIL makes every attempt fail
                // until the mail is moved to UnDeliverable.
                Assert.True(TestGateway.WaitFor(() =>
                {
                    scheduler.Run();
                    return File.Exists(undelivered);
                }, 20));
                // Exactly ten MAIL commands, one for each failed attempt, before the mail was
                // moved.
                Assert.Equal(10, smtp.MailFromCount);
                Assert.Contains("Relaying denied", Report(gateway));
            }
        }

        [Fact]
        public void SendQueueServesSenderAddressesInTurnAndHigherPriorityFirst()
        {
            using (var gateway = new TestGateway())
            {
                var queue = gateway.Program.EmailSendQueue;
                // All entries are for one server. a2 has priority -1 and the error "timeout"; the
                // others keep the default priority 0.
                queue.Enqueue("smtp", "a@x", "a1");
                queue.Enqueue("smtp", "a@x", "a2", "timeout", -1);
                queue.Enqueue("smtp", "a@x", "a3");
                queue.Enqueue("smtp", "b@x", "b1");
                // a1 is already queued. The expected result has a1 come out once, with priority 0
                // and no error, so this call with priority 3 and "again" does not change it.
                queue.Enqueue("smtp", "a@x", "a1", "again", 3);
                var order = new System.Collections.Generic.List<string>();
                string file;
                int priority;
                // Dequeue returns null once nothing is left for the server.
                while ((file = queue.Dequeue("smtp", out priority, out var error)) != null)
                {
                    order.Add(file + ":" + priority + ":" + error);
                }
                // Senders take turns: a1 from a@x, then b1 from b@x, then a@x again. Within a@x,
                // a3 (priority 0) comes before a2 (priority -1).
                Assert.Equal(new[] { "a1:0:", "b1:0:", "a3:0:", "a2:-1:timeout" }, order);
                // The last call, which returned null, sets priority to 0.
                Assert.Equal(0, priority);
            }
        }

        /// <summary>A restart: the steps saved by an earlier run are read back, so the sent mail is not sent again
        /// (its server is gone) but is still captured and deleted, and the entry is removed.</summary>
        [Fact]
        public void DeliveryResumesAfterARestartWithoutRedoingTheSavedSteps()
        {
            using (var gateway = new TestGateway())
            {
                // Binds a free port and closes it again at once, so the account's server refuses
                // every connection.
                var closed = new TcpListener(IPAddress.Loopback, 0);
                closed.Start();
                var port = ((IPEndPoint)closed.LocalEndpoint).Port;
                closed.Stop();
                Account(gateway, port, true);
                var file = TestGateway.Drop(gateway.MailBox.Outgoing, TestGateway.Mail(TestGateway.UserAddress, TestGateway.ContactAddress, "Resumed"));
                // Saves SendEmailOut as the file's step, as an earlier run would have. Send is
                // then expected to skip sending and go on to capture and delete.
                new EmailSendTransactionDao(gateway.MailBox).SaveOrUpdate(new EmailSendTransactionEntity(file, EmailSendTransactionStatus.SendEmailOut));

                gateway.Program.EmailDelivery.Send(file);

                Assert.False(File.Exists(file));
                Assert.Equal(1L, gateway.Count("select count(*) from Emails where Subject = 'Resumed'"));
                // Once the work is done, the file's entry reads back with status None.
                Assert.Equal(EmailSendTransactionStatus.None, new EmailSendTransactionDao(gateway.MailBox).Get(file).Status);
            }
        }

        /// <summary>Answers the SMTP dialogue on 127.0.0.1 and keeps each message's data; MAIL FROM gets the given reply.</summary>
        private sealed class SmtpListener : IDisposable
        {
            /// <summary>
            /// Port 0 lets the operating system pick a free port, which Port reads back.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly string mailReply;
            /// <summary>
            /// Filled on the server thread and read by the test thread.
            /// </summary>
            public readonly ConcurrentQueue<string> Messages = new ConcurrentQueue<string>();
            /// <summary>
            /// Updated with Interlocked because the server thread increments it while the test
            /// reads it.
            /// </summary>
            private int mailFromCount;

            public SmtpListener(string mailReply)
            {
                this.mailReply = mailReply;
                listener.Start();
                // A background thread, so it does not keep the test process alive.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

            public int MailFromCount => mailFromCount;

            /// <summary>
            /// Serves one client at a time. AcceptTcpClient throws once the listener is stopped,
            /// which ends the thread. An IOException from a dropped connection only ends that one
            /// client.
            /// </summary>
            private void Serve()
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    using (client)
                    {
                        try
                        {
                            Talk(client.GetStream());
                        }
                        catch (IOException)
                        {
                        }
                    }
                }
            }

            private void Talk(Stream stream)
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                // Replies end with CRLF as SMTP requires. ReadLine accepts either CRLF or a bare
                // LF from the client.
                var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                writer.WriteLine("220 test SMTP");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Commands are matched by prefix in upper case. Anything other than MAIL, DATA
                    // and QUIT, such as EHLO or RCPT, gets "250 OK".
                    var command = line.ToUpperInvariant();
                    if (command.StartsWith("MAIL"))
                    {
                        Interlocked.Increment(ref mailFromCount);
                        writer.WriteLine(mailReply);
                    }
                    else if (command.StartsWith("DATA"))
                    {
                        writer.WriteLine("354 go on");
                        var data = new StringBuilder();
                        // Collects lines up to the single dot that ends the data, or up to the end
                        // of the stream.
                        while ((line = reader.ReadLine()) != null && line != ".")
                        {
                            data.AppendLine(line);
                        }
                        Messages.Enqueue(data.ToString());
                        writer.WriteLine("250 queued");
                    }
                    else if (command.StartsWith("QUIT"))
                    {
                        // Returning closes the connection, and Serve goes back to accepting the
                        // next client.
                        writer.WriteLine("221 bye");
                        return;
                    }
                    else
                    {
                        writer.WriteLine("250 OK");
                    }
                }
            }

            /// <summary>
            /// Stopping the listener makes the blocked AcceptTcpClient throw, so Serve returns.
            /// </summary>
            public void Dispose() => listener.Stop();
        }
    }
}
