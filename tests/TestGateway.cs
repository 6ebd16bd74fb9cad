/*
 * Gives the tests a gateway built by Program.Build in a throwaway folder under the temp path, with
 * its SQLite file, file depot and mailbox all inside that folder. It is seeded with one user and
 * one contact, each holding a default email address. Tests drive it through Program, read the
 * store with Sql and Count, write mail files with Mail and Drop, and poll for results with
 * WaitFor. Dispose stops the program only if Start was called, then deletes the folder. All
 * instances share one static LogRecorder attached to the application's logger factory, so the
 * assembly turns off parallel test runs to keep tests' log lines apart.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Email.Gateway;
using PELDEBEX.Utils.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EmailGateway.Tests
{
    /// <summary>
    /// The gateway built by the start's own wiring (Program.Build) on a temp MailRoot and SQLite
    /// file, with one user who has one contact.
    /// </summary>
    public sealed class TestGateway : IDisposable
    {
        public const string UserAddress = "user@example.com";
        public const string ContactAddress = "contact@example.org";
        /// <summary>
        /// Static, so its lines pile up across every gateway in the run; tests pick their lines out
        /// by fresh GUIDs and contents instead of clearing it.
        /// </summary>
        public static readonly LogRecorder Log = new LogRecorder();
        public readonly Guid UserId = Guid.NewGuid();
        public readonly Guid UserContactId = Guid.NewGuid();
        public readonly Guid ContactId = Guid.NewGuid();
        public readonly string Root;
        public readonly Program Program;
        private bool started;

        /// <summary>
        /// Runs once per test run, so the recorder is added to the logger factory a single time.
        /// </summary>
        static TestGateway()
        {
            AppLogger.Factory.AddProvider(Log);
        }

        public TestGateway(Action<NameValueCollection> configure = null)
        {
            Root = Path.Combine(Path.GetTempPath(), "gw-test-" + Guid.NewGuid().ToString("N"));
            // Starts from the app settings and points the mail root, database file and depot into
            // Root, so no two gateways share files.
            var settings = new NameValueCollection(ConfigurationManager.AppSettings)
            {
                ["MailRoot"] = Root,
                ["DatabaseFile"] = Path.Combine(Root, "gateway.db"),
                ["FileDepot"] = Path.Combine(Root, "FileDepot")
            };
            // Runs after the defaults are set, so a test can override any of them before the
            // program is built.
            configure?.Invoke(settings);
            Program = Program.Build(settings);
            // Seeding comes after Build, since these inserts need the store's tables to exist.
            Sql("insert into Users (Id, ContactId, Name) values (@p0, @p1, 'User')", UserId, UserContactId);
            Sql("insert into EmailAddresses (EntityId, Email, IsDefault) values (@p0, @p1, 1)", UserId, UserAddress);
            Sql("insert into Contacts (Id, OwnerId, Name) values (@p0, @p1, 'Contact')", ContactId, UserId);
            Sql("insert into EmailAddresses (EntityId, Email, IsDefault) values (@p0, @p1, 1)", ContactId, ContactAddress);
        }

        public MailBox MailBox => Program.MailBox;

        public void Start()
        {
            // Set before Program.Start, so Dispose still stops the program if starting throws
            // partway.
            started = true;
            Program.Start();
        }

        /// <summary>Runs SQL on the store; @p0, @p1... take the values (Guids as lower-case text).</summary>
        public object Sql(string sql, params object[] values)
        {
            // A new connection for each call keeps no handle on the database file between calls.
            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(Root, "gateway.db")))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sql;
                for (var i = 0; i < values.Length; i++)
                {
                    // Guids become their hyphenated lower-case text, so they match ids stored as
                    // text. Any other value is passed as is, and null becomes DBNull.
                    var value = values[i] is Guid guid ? guid.ToString("D") : values[i];
                    command.Parameters.AddWithValue("@p" + i, value ?? DBNull.Value);
                }
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Converts the first column of the first row to a long, for select count(*) queries.
        /// </summary>
        public long Count(string sql, params object[] values) => Convert.ToInt64(Sql(sql, values));

        /// <summary>Writes a mail file; the name ends in .eml unless given.</summary>
        public static string Drop(string folder, string text, string name = null)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name ?? Guid.NewGuid().ToString("N") + ".eml");
            // Line endings become CRLF. Turning CRLF into LF first keeps an existing CRLF from
            // becoming CR CR LF.
            File.WriteAllText(path, text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
            return path;
        }

        /// <summary>A plain mail; extra headers are whole lines, e.g. "X-PELDEBEX-XFrom: a@b".</summary>
        public static string Mail(string from, string to, string subject, string body = "Hello", params string[] headers)
        {
            var text = new StringBuilder();
            text.Append("From: ").AppendLine(from).Append("To: ").AppendLine(to).Append("Subject: ").AppendLine(subject)
                .AppendLine("Date: Mon, 14 Dec 2026 10:00:00 +0000")
                .Append("Message-ID: <").Append(Guid.NewGuid().ToString("N")).AppendLine("@example.org>");
            foreach (var header in headers)
            {
                text.AppendLine(header);
            }
            // Extra headers come before the MIME lines, and the empty line ends the header block
            // before the body.
            return text.AppendLine("MIME-Version: 1.0").AppendLine("Content-Type: text/plain; charset=utf-8").AppendLine()
                .AppendLine(body).ToString();
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            // The condition is checked before any wait, so a condition that is already true
            // returns at once. Otherwise it is polled every 100 ms and gives up only once the
            // deadline has passed.
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        public void Dispose()
        {
            if (started)
            {
                Program.Stop();
            }
            try
            {
                // An IOException, such as from a file still held open, is ignored so that cleanup
                // cannot fail the test.
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>Keeps every log line of the gateway, so tests can see what the stand-ins logged.</summary>
    public sealed class LogRecorder : ILoggerProvider, ILogger
    {
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

        /// <summary>
        /// Every category gets this same logger, so all lines go into one queue.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable BeginScope<TState>(TState state) => null;

        /// <summary>
        /// Information and above count as enabled, but Log itself records whatever it is given.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            Lines.Enqueue(formatter(state, exception));
        }

        /// <summary>
        /// Searches for the text as a substring of every line recorded in the whole run.
        /// </summary>
        public bool Contains(string text) => Lines.Any(line => line.Contains(text));

        public void Dispose()
        {
        }
    }
}
