using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static CalvoTor.Tests.SyncRun;

namespace CalvoTor.Tests
{
    public class RulesRunTests
    {
        [Fact]
        public void DirectoryRulesChooseEntriesProfilesAndDigestRecipients()
        {
            // Each tuple names a section, its sync type, its field mappings and extra attributes;
            // the second section uploads with its own credential and reads the directory request
            // named Users.
            string sections = Lists(("Rules", "MANAGEDMAIL", AddressMapping, ""),
                    ("Dup", "MANAGEDMAIL", AddressMapping, "CredentialName=\"UploadDup\" DirectoryRequestName=\"Users\""))
                + "<FilterTables><FilterTable Name=\"Trailing\" DefaultPermission=\"ALLOW\"><Filters>"
                + "<Filter Permission=\"DENY\" Method=\"CONTAINS\" DirectoryAttribute=\"department\" Pattern=\"External\" /></Filters></FilterTable></FilterTables>"
                + "<GroupTables><GroupTable Name=\"Groups\" DefaultPermission=\"ALLOW\"><Groups>"
                // a resolution that is no such value is ignored
                + "<Group GroupDN=\"CN=Sales,OU=Users,DC=example,DC=com\" RecursiveGroupLookup=\"false\" Permission=\"DENY\" FieldType=\"RESOLUTION\" FieldValue=\"BOGUS\" />"
                + "<Group GroupDN=\"CN=Sales,OU=Users,DC=example,DC=com\" RecursiveGroupLookup=\"true\" Permission=\"ALLOW\" FieldType=\"PROFILE\" FieldValue=\"Sales\" />"
                + "</Groups></GroupTable></GroupTables>"
                + "<AdditionalOptions><AdditionalOptionSet Name=\"Dups\" RedundancyCheck=\"false\" DuplicateMailAddressesAllowed=\"true\" /></AdditionalOptions>";
            // The credential ties the duplicate section to the option set Dups, which allows
            // repeated addresses and turns the redundancy check off.
            string dupCredential = "<Credential Name=\"UploadDup\" UserId=\"customer\" Password=\"secret\" ServerAddress=\"http://127.0.0.1:18081/\" AdditionalOptionName=\"Dups\" />";
            // Only the directory request named All gets the account check, trailing filter, group
            // filter and digest flag, so the section reading Users sees the entries unfiltered, as
            // its asserts below show.
            Func<string, string> rules = config => config.Replace("<DirectoryRequest Name=\"All\"",
                "<DirectoryRequest Name=\"All\" UserAccountChecks=\"ACCOUNTDISABLED\" TrailingFilterName=\"Trailing\" GroupFilterName=\"Groups\" SendDigestToGroupManager=\"true\"");
            using (SyncRun run = Start(sections, rules, dupCredential))
            {
                // The log is the failure message, so a timeout shows how far the run got.
                Assert.True(run.WaitFor(() => run.Log.Contains("Data stored to file: Dup.txt")), run.Log);

                string list = run.Output("Rules.txt");
                // Bob is in Sales only through the nested Sales Support group: the recursive entry
                // allows him and sets his profile
                Assert.Contains("10001|example.com\tDIR:\tbob.jones@example.com\n", list);
                // The allowing group entry's FieldValue Sales shows up in lower case as the
                // profile.
                Assert.Contains("10001|example.com\tPROFILE:\tbob.jones@example.com\tsales\n", list);
                // the digest of the group goes to its manager
                Assert.Contains("10001|example.com\tMAP:\tsales@example.com\tbob.jones@example.com\n", list);
                Assert.Contains("10001|example.com\tMAP:\tteam@example.com\tbob.jones@example.com\n", list);
                Assert.DoesNotContain("alice", list);    // direct member of Sales: DENY
                Assert.DoesNotContain("support@", list); // direct member of Sales: DENY
                Assert.DoesNotContain("carol", list);    // account disabled (514)
                Assert.DoesNotContain("dave", list);     // trailing filter

                string dup = run.Output("Dup.txt");
                // The entry the trailing filter dropped above is listed here, since this request
                // carries no filter.
                Assert.Contains("\tDIR:\tdave@example.com\n", dup);
                // With duplicates allowed, the same address is listed twice.
                Assert.Equal(2, Regex.Matches(dup, "\tDIR:\talice.smith@example.com\n").Count);
            }
        }

        [Fact]
        public void MappingRulesConvertBuildAndValidateFields()
        {
            // The custom pattern is read from this file in the application root; the finally block
            // deletes it so it does not stay behind for other tests.
            string regexFile = Path.Combine(CalvoTor.ApplicationRootPath, "EMailValidationRegex.txt");
            File.WriteAllText(regexFile, @"^[a-z]+\.[a-z]+@example\.com$");
            string sections = Lists(
                ("Mapped", "MANAGEDMAIL",
                    Field("PRIMARYADDRESS", "mail", "FIELDCONTENT", "EMailValidationLevel=\"CUSTOM\"") + Field("ALIASADDRESS", "proxyAddresses", "FIELDCONTENT_SMTP_LC")
                    + Field("PROFILE", "department", "FIELDCONTENT", "ConversionName=\"Profile\"")
                    + Field("P13N", "telephoneNumber", "FIELDCONTENT", "FieldName=\"phone\" ConversionName=\"Phone\"")
                    + Field("P13N", "mail", "FIELDCONTENT", "FieldName=\"name\" ConversionName=\"Local\"")
                    + Field("P13N", "mobile", "FIELDCONTENT", "FieldName=\"mobile\" DefaultValue=\"other\" ConversionName=\"Country\"")
                    + Field("UCFG", "description", "FIELDBUILDER", "FieldName=\"cc\" Builder=\"[cc=]\" DefaultValue=\"0000\" ConversionName=\"Cut\"")
                    + Field("UCFG", "description", "FIELDBUILDER", "FieldName=\"both\" Builder=\"[cc=]/[cc=|-1]\""),
                    "CollectStatisticalInformation=\"true\""),
                ("Params", "MAIL2FAX", Field("PRIMARYADDRESS", "mail") + Field("CSID", "proxyAddresses", "FIELDCONTENT_PARAM_FM", "Builder=\"smtp:\"")
                    + Field("DEFAULTCOUNTRYCODE", "proxyAddresses", "FIELDCONTENT_PARAM_LM", "Builder=\"smtp:\""), ""))
                + "<ConversionTables>"
                + "<ConversionTable Name=\"Profile\"><Conversions><Conversion Type=\"CONVERSION\" From=\"Lower\" /><Conversion Type=\"INSERT\" To=\"dept-{CONTENT}\" /></Conversions></ConversionTable>"
                + "<ConversionTable Name=\"Lower\"><Conversions><Conversion Type=\"LOWER\" /></Conversions></ConversionTable>"
                + "<ConversionTable Name=\"Phone\"><Conversions><Conversion Type=\"NORMALIZE_CCC_PLUS\" /></Conversions></ConversionTable>"
                + "<ConversionTable Name=\"Local\"><Conversions><Conversion Type=\"REGEXREPLACE\" From=\"@.*\" To=\"\" /></Conversions></ConversionTable>"
                + "<ConversionTable Name=\"Country\"><Conversions><Conversion Type=\"CONTAINS\" From=\"+49\" To=\"DE\" /><Conversion Type=\"SETDEFAULT\" /></Conversions></ConversionTable>"
                + "<ConversionTable Name=\"Cut\"><Conversions><Conversion Type=\"CUT\" To=\"2\" /></Conversions></ConversionTable>"
                + "</ConversionTables>";
            try
            {
                using (SyncRun run = Start(sections))
                {
                    Assert.True(run.WaitFor(() => run.Log.Contains("Data stored to file: Params.txt")), run.Log);

                    string list = run.Output("Mapped.txt");
                    // The Profile table first applies the Lower table through CONVERSION, then
                    // INSERT puts the result into dept-{CONTENT}, giving dept-sales here.
                    Assert.Contains("10001|example.com\tPROFILE:\talice.smith@example.com\tdept-sales\n", list);
                    // The name keeps the case of the mail attribute because Local only cuts
                    // everything from the @ on; mobile contained +49 and became DE.
                    Assert.Contains("10001|example.com\tP13N:\talice.smith@example.com\t{\"phone\":\"+49301234100\",\"name\":\"Alice.Smith\",\"mobile\":\"DE\"}\n", list);
                    // Without a +49 match, SETDEFAULT writes the field's DefaultValue, other.
                    Assert.Contains("10001|example.com\tP13N:\tbob.jones@example.com\t{\"phone\":\"0301234101\",\"name\":\"bob.jones\",\"mobile\":\"other\"}\n", list);
                    Assert.Contains("10001|example.org\tP13N:\tasmith@example.org\t{\"phone\":\"+49301234100\",", list);
                    // Cut keeps the first two characters of the built cc value; the both field has
                    // no conversion and keeps the full text on each side of the slash.
                    Assert.Contains("10001|example.com\tUCFG:\talice.smith@example.com\t{\"cc\":\"47\",\"both\":\"4711/4711\"}\n", list);
                    // With nothing to build, cc takes its DefaultValue 0000, which Cut still trims
                    // to 00, while both, having no default, stays empty.
                    Assert.Contains("10001|example.com\tUCFG:\tcarol.white@example.com\t{\"cc\":\"00\",\"both\":\"\"}\n", list);
                    // the custom pattern rejects the group addresses, so the groups drop out
                    Assert.DoesNotContain("sales@", list);
                    Assert.DoesNotContain("team@", list);

                    // the statistics follow the marker in the upload only
                    string upload = File.ReadAllText(run.Uploads("rmx").Single());
                    // The upload starts with the exact list text and carries the statistics after
                    // it, which is why the list file has none; three addresses count as valid.
                    Assert.StartsWith(list, upload);
                    Assert.Contains("<CustomerCode>10001</CustomerCode>", upload);
                    Assert.Contains("<NumberOfValidEMailAddresses>3</NumberOfValidEMailAddresses>", upload);
                    Assert.Contains("\"CustomerCode\":\"10001\"", upload);

                    // The MAIL2FAX section writes one comma-separated row with quoted values and
                    // empty columns between them.
                    Assert.Contains("\"alice.smith@example.com\",,\"alice@example.com\",,,,,,\"asmith@example.org\",", run.Output("Params.txt"));
                }
            }
            finally
            {
                File.Delete(regexFile);
            }
        }

        [Fact]
        public void UploadOptionsCompressRefuseAndReportMissingResponses()
        {
            // One credential compresses with GZIP over HTTP/1.0, one sends a wrong password, and
            // one posts with one retry to a path the endpoint answers with 404.
            string credentials = "<Credential Name=\"Zip\" UserId=\"customer\" Password=\"secret\" ServerAddress=\"http://127.0.0.1:18081/\" Compression=\"GZIP\" HTTPVersion=\"HTTP10\" />"
                + "<Credential Name=\"Wrong\" UserId=\"customer\" Password=\"wrong\" ServerAddress=\"http://127.0.0.1:18081/\" />"
                + "<Credential Name=\"Lost\" UserId=\"customer\" Password=\"secret\" ServerAddress=\"http://127.0.0.1:18081/missing/\" Retries=\"1\" />";
            string sections = Lists(("Zipped", "MANAGEDMAIL", AddressMapping, "CredentialName=\"Zip\""),
                ("Refused", "MANAGEDMAIL", AddressMapping, "CredentialName=\"Wrong\""),
                ("Unanswered", "MANAGEDMAIL", AddressMapping, "CredentialName=\"Lost\""));
            using (SyncRun run = Start(sections, null, credentials))
            {
                Assert.True(run.WaitFor(() => run.Log.Contains("Data stored to file: Unanswered.txt")), run.Log);

                // the stand-in unzips the body: it equals the written file
                Assert.Equal(File.ReadAllBytes(Path.Combine(run.DataPath, "Zipped.txt")), File.ReadAllBytes(run.Uploads("rmx").Single()));
                // The HTTPVersion attribute is what puts HTTP/1.0 on the request line.
                Assert.Contains("\"POST /?type=rmx HTTP/1.0\" 200", File.ReadAllText(Path.Combine(StandIns, "upload.log")));
                Assert.Contains("Upload-Response: {[ERROR-UPLOAD] {The remote server returned an error: (401) Unauthorized.}}", run.Log);
                Assert.Contains("Upload-Response: {[ERROR-UPLOAD] {no response}}", run.Log);
                // the retry is sent again, not only counted
                Assert.Equal(2, Regex.Matches(File.ReadAllText(Path.Combine(StandIns, "upload.log")), "\"POST /missing/\\?type=rmx HTTP/1.1\" 404").Count);
                Assert.Equal(2, Regex.Matches(run.Log, "\tWARN\tNo Data uploaded\\.").Count);
                // The directory is read once for all three sections.
                Assert.Single(Regex.Matches(run.Log, " ActiveDirectoryEntries read\\."));
            }
        }

        [Fact]
        public void RedundancyCheckSkipsEqualDataUntilTheCountRunsOut()
        {
            // The include file's text goes into the uploaded data, so rewriting it changes the
            // content between passes.
            string include = Path.GetTempFileName();
            File.WriteAllText(include, "# first\n");
            // ForcedUpload 3c is a count period, of the same kind as the 5c case in
            // DirSyncLogTests.
            string sections = Lists(("Checked", "MANAGEDMAIL", AddressMapping, "CredentialName=\"Checked\" IncludeFileName=\"" + include + "\""))
                + "<AdditionalOptions><AdditionalOptionSet Name=\"Redundant\" RedundancyCheck=\"true\" ForcedUpload=\"3c\" /></AdditionalOptions>";
            string credential = "<Credential Name=\"Checked\" UserId=\"customer\" Password=\"secret\" ServerAddress=\"http://127.0.0.1:18081/\" AdditionalOptionName=\"Redundant\" />";
            // Setting the values of 60 to 0 and the Type BOTH attribute to OFF lets passes run
            // back to back.
            Func<string, string> everyPass = config => config.Replace("Value=\"60\"", "Value=\"0\"").Replace("Type=\"BOTH\"", "Type=\"OFF\"");
            using (SyncRun run = Start(sections, everyPass, credential))
            {
                // Keeps the part of each Expiry-Check line from [EXPIRED on, in log order.
                Func<string[]> checks = () => run.Log.Split('\n').Where(l => l.Contains("Expiry-Check:")).Select(l => l.Substring(l.IndexOf("[EXPIRED"))).ToArray();
                // passes follow each other at once; each waits for a pass to end, not to be in an upload
                Func<int> passes = () => Regex.Matches(run.Log, "Data stored to file").Count;
                Assert.True(run.WaitFor(() => passes() >= 4), run.Log);
                // the first sync ever is uploaded, the next two equal ones are not, the fourth is forced
                Assert.Equal(new[] { "[EXPIRED:True] [UPLOAD:True]", "[EXPIRED:False] [UPLOAD:False]", "[EXPIRED:False] [UPLOAD:False]", "[EXPIRED:True] [UPLOAD:True]" },
                    checks().Take(4).Select(c => c.TrimEnd('\r')));
                Assert.Contains("No Data uploaded due to equal data content.", run.Log);

                // New include text makes the data differ, so an upload follows without waiting for
                // the count to run out.
                File.WriteAllText(include, "# second\n");
                Assert.True(run.WaitFor(() => run.Uploads("rmx").Any(f => File.ReadAllText(f).Contains("# second"))));
                int done = passes();
                // Another pass must still complete afterwards, so the run goes on after the
                // changed upload.
                Assert.True(run.WaitFor(() => passes() > done));
            }
        }
    }
}
