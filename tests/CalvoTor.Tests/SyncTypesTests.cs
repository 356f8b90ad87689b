/*
 * These tests run several sync types in one pass and compare each written list with its expected
 * lines and with its upload. Lists builds one SyncConfig and Mapping per tuple from Field
 * mappings. Placeholder comments in the section text are replaced to add per-list settings, and a
 * conversion table is appended after the sections. AssertUploaded ties each output file to the
 * upload folder named after its type: m2f, m2s, f2m or none.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static CalvoTor.Tests.SyncRun;

namespace CalvoTor.Tests
{
    public class SyncTypesTests
    {
        /// <summary>
        /// Single fails unless exactly one file was uploaded under this type since the run started,
        /// and the bytes must equal the local output.
        /// </summary>
        private static void AssertUploaded(SyncRun run, string type, string name)
        {
            Assert.Equal(File.ReadAllBytes(Path.Combine(run.DataPath, name)), File.ReadAllBytes(run.Uploads(type).Single()));
        }

        [Fact]
        public void FourListsAreWrittenAndUploadedUnderTheirTypes()
        {
            // The include file holds one ready CSV row that the Sms list must append.
            string include = Path.GetTempFileName();
            File.WriteAllText(include, "\"extra@example.com\",\"+4930999\"\n");
            // The FieldName attribute on the P13N mapping becomes the dept header column of the
            // Fax list.
            string sections = Lists(
                ("Fax", "MAIL2FAX", Field("PRIMARYADDRESS", "mail") + Field("CSID", "telephoneNumber") + Field("P13N", "department", "FIELDCONTENT", "FieldName=\"dept\""), ""),
                ("Sms", "MAIL2SMS", Field("PRIMARYADDRESS", "mail") + Field("CSID", "mobile"), "IncludeFileName=\"" + include + "\" EOFMarker=\"#END#\""),
                ("Inbound", "FAXINBOUND", Field("PRIMARYADDRESS", "mail") + Field("BLOCKNAME", "facsimileTelephoneNumber"), ""),
                ("Ref", "USERMAILREF", Field("USERID", "sAMAccountName") + Field("PRIMARYADDRESS", "mail") + Field("BILLINGCODE", "description"), ""));
            using (SyncRun run = Start(sections))
            {
                // The wait is on Ref.txt, the last of the four configured lists, and the other
                // outputs are read right after it.
                Assert.True(run.WaitFor(() => run.Log.Contains("Data stored to file: Ref.txt")), run.Log);

                string fax = run.Output("Fax.txt");
                Assert.StartsWith("\"e-mail\",\"billing-code\",\"csid\",", fax);
                Assert.Contains(",\"timezone\",\"dept\"\n\"alice.smith@example.com\",,\"+49 (0)30 1234-100\",,", fax);
                Assert.Contains(",\"Sales\"\n\"bob.jones@example.com\"", fax);
                // Fax sets no EOFMarker, so the list ends with the #####END##### line; Sms, below,
                // ends with its own #END# instead.
                Assert.EndsWith(",\"Support\"\n#####END#####\n", fax);
                AssertUploaded(run, "m2f", "Fax.txt");

                string sms = run.Output("Sms.txt");
                Assert.Contains("\"e-mail\",\"sms-id\",", sms);
                Assert.Contains("\"bob.jones@example.com\",\"0171 2222222\",", sms);
                // The included row follows the directory rows and comes before the custom end
                // marker.
                Assert.EndsWith("\n\"extra@example.com\",\"+4930999\"\n#END#\n", sms);
                AssertUploaded(run, "m2s", "Sms.txt");

                string inbound = run.Output("Inbound.txt");
                Assert.StartsWith("\"block-name\",\"recipients\",\"user-number\",", inbound);
                // The block name comes from the fax number and the recipient from mail, and the
                // remaining columns stay empty.
                Assert.Contains("\n\"+49 30 1234-200\",\"alice.smith@example.com\",,,,,,,,,\n", inbound);
                Assert.EndsWith("\n#####END#####\n", inbound);
                AssertUploaded(run, "f2m", "Inbound.txt");

                // Ref is tab separated, with an empty third column, and the fourth column holds
                // the description value or disabled or group.
                Assert.Equal("asmith\talice.smith@example.com\t\tcc=4711\nbjones\tbob.jones@example.com\t\tcc=4712\ncwhite\tcarol.white@example.com\t\tdisabled\n"
                    + "sales\tsales@example.com\t\tgroup\nsalessupport\tsupport@example.com\t\tgroup\n", run.Output("Ref.txt"));
                AssertUploaded(run, "none", "Ref.txt");
            }
        }

        [Fact]
        public void FaxInboundMergesEqualNumbersAndDropsAddressesPastTheMaximumLength()
        {
            string sections = Lists(
                ("Merged", "FAXINBOUND", Field("PRIMARYADDRESS", "mail") + Field("BLOCKNAME", "facsimileTelephoneNumber")
                    + Field("ADD_BLOCKNAME", "telephoneNumber") + Field("ADD_CSID", "telephoneNumber", "FIELDCONTENT", "ConversionName=\"Digits\""), ""),
                ("Limited", "FAXINBOUND", Field("PRIMARYADDRESS", "mail") + Field("ALIASADDRESS", "proxyAddresses", "FIELDCONTENT_SMTP_LC") + Field("BLOCKNAME", "facsimileTelephoneNumber"), ""))
                + "<ConversionTables><ConversionTable Name=\"Digits\"><Conversions><Conversion Type=\"REGEX\" From=\"\\d\" /></Conversions></ConversionTable></ConversionTables>";
            sections = sections.Replace("<!--Merged-->", "<FaxInboundSettings Option=\"BLOCKNUMBER\" />")
                .Replace("<!--Limited-->", "<FaxInboundSettings MaximumEMailLength=\"50\" ErrorHandling=\"DROPFILE\" />");
            using (SyncRun run = Start(sections))
            {
                // Besides the last list being written, at least two mails are awaited, one of them
                // being the length error checked at the end.
                Assert.True(run.WaitFor(() => run.Log.Contains("Data stored to file: Limited.txt") && run.Mails.Length >= 2), run.Log);

                string merged = run.Output("Merged.txt");
                // Users sharing a number are merged into one row whose recipients are joined with
                // commas.
                Assert.Contains("\n\"+49 30 1234-200\",\"alice.smith@example.com,bob.jones@example.com\",,,,,,,,,\n", merged);
                Assert.Contains("\n\"+49 (0)30 1234-100\",\"alice.smith@example.com,bob.jones@example.com\",,,,,,\"490301234100\",,,\n", merged);
                Assert.DoesNotContain("0049 30 1234 200", merged);
                AssertUploaded(run, "f2m", "Merged.txt");

                // DROPFILE: the address that does not fit blocks the upload; the file is still written
                Assert.Contains("\"+49 30 1234-200\",\"alice.smith@example.com,alice@example.com\",", run.Output("Limited.txt"));
                // The DROPFILE setting turns the overlong address into an upload stop for this
                // list.
                Assert.Contains("No Data uploaded due to errors with data.", run.Log);
                // The skipped entries go to a separate dated log beside the main one.
                string skipped = File.ReadAllText(Path.Combine(run.DataPath, "Logs", "logSkippedEntries_" + DateTime.Now.ToString("yyyyMMdd") + ".txt"));
                Assert.Contains("asmith@example.org", skipped);
                Assert.Contains(run.Mails, mail => mail.Contains("MaxLength of the e-mail-address-field is exceeded for address: asmith@example.org"));
            }
        }
    }
}
