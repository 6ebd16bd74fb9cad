/*
 * Checks which EmailType the classify processor gives a GatewayMailMessage for nine kinds of mail,
 * with internal-mail skipping turned on for the internal.test domain. Each case builds one mail
 * from From, To, Subject and at most one extra header. It also seeds a project with ticket
 * VFCP-123 and a BBL project BBL-42, and in some cases stores the mail's Message-ID in Emails
 * first.
 */
using System;
using System.IO;
using PELDEBEX.ServerCluster.Email.Gateway;
using Xunit;

namespace EmailGateway.Tests
{
    public class ClassifyTests
    {
        /// <summary>
        /// A constant, so it can be used inside the InlineData attributes.
        /// </summary>
        private const string Bulk = EmailGatewayConstants.BulkEmailAddress;

        [Theory]
        [InlineData("", "contact@example.org", "Hi", "X-PELDEBEX-XOrigin: O", false, EmailType.SkipMail)] // sent mail without From
        [InlineData("a@internal.test", "b@internal.test", "Hi", null, false, EmailType.SkipMail)] // internal only
        [InlineData("a@internal.test", "c@example.org", "Hi", null, false, EmailType.NormalMail)] // internal sender, external recipient
        [InlineData("a@example.org", Bulk, "Hi", "X-PELDEBEX-XFrom: " + Bulk, false, EmailType.SkipMail)] // the bulk account's own copy
        [InlineData("a@example.org", Bulk, "Hi", "X-PELDEBEX-XFrom: user@example.com", false, EmailType.NormalMail)] // fetched for a user
        [InlineData("a@example.org", "user@example.com", "[VFCP-999] Hi", null, false, EmailType.NormalMail)] // no such ticket
        [InlineData("a@example.org", "user@example.com", "[VFCP-123] Hi", null, true, EmailType.ProjectMail | EmailType.ExchangeGroupMail)]
        [InlineData("a@example.org", "user@example.com", "BBL-42 Hi", null, true, EmailType.BBL | EmailType.ExchangeGroupMail)]
        [InlineData("a@example.org", "user@example.com", "BBL-7 Hi", null, false, EmailType.NormalMail)] // BBL without projects
        public void ClassifyGivesEachKindOfMailItsType(string from, string to, string subject, string header, bool stored, EmailType expected)
        {
            using (var gateway = new TestGateway(settings =>
            {
                // Together, these two settings make mail whose addresses are all in internal.test
                // come out as SkipMail.
                settings["SkipProcessInternalEmail"] = "true";
                settings["InternalEmailDomain"] = "internal.test";
            }))
            {
                // Both rows exist in every case. Only the subject, the extra header and whether
                // the Message-ID is stored differ between cases.
                gateway.Sql("insert into Projects (Id, TicketId, Name) values (@p0, 'VFCP-123', 'Project')", Guid.NewGuid());
                gateway.Sql("insert into BBLProjects (BBLName, ProjectId) values ('BBL-42', @p0)", Guid.NewGuid());
                var file = TestGateway.Drop(Path.Combine(gateway.Root, "in"),
                    TestGateway.Mail(from, to, subject, "Hello", header == null ? new string[0] : new[] { header }));
                var message = new GatewayMailMessage(file);
                // Only the cases expected to include ExchangeGroupMail store the mail's Message-ID
                // first.
                if (stored)
                {
                    gateway.Sql("insert into Emails (Id, MessageId) values (@p0, @p1)", Guid.NewGuid(), message.MessageId);
                }

                gateway.Program.EmailClassifyProcessor.ProcessEmail(message);

                // Type is a set of flags and is compared as a whole, so an extra or missing flag
                // fails the case.
                Assert.Equal(expected, message.Type);
            }
        }
    }
}
