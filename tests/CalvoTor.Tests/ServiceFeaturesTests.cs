/*
 * These tests check service features end to end. Each test starts a SyncRun with one MANAGEDMAIL
 * list, often after rewriting the config text with a string-replacing function. It then polls the
 * run's log, its captured mails, its event log or its output files until the expected effect
 * appears or WaitFor gives up. The log is passed as the assertion message, so a timeout shows what
 * the service wrote. Assertions placed after a using block see a run that Dispose has already
 * stopped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static CalvoTor.Tests.SyncRun;

namespace CalvoTor.Tests
{
    public class ServiceFeaturesTests
    {
        [Fact]
        public void LogsHonourTheirLevelsAndWarningsAreMailed()
        {
            // no LDAP server on that port
            Func<string, string> down = config => config.Replace("127.0.0.1:13389", "127.0.0.1:13398")
                .Replace("ApplicationLogLevel=\"DEBUG\" EventLogLevel=\"NONE\"", "ApplicationLogLevel=\"INFO\" EventLogLevel=\"WARN\"");
            // The edit does two things: the changed port makes the directory read fail, and the
            // levels become INFO for the application log and WARN for the event log.
            using (SyncRun run = Start(Lists(("Down", "MANAGEDMAIL", AddressMapping, "")), down))
            {
                Assert.True(run.WaitFor(() => run.Mails.Any(mail => mail.Contains("Can't read ActiveDirectory"))), run.Log);
                Assert.Contains("\tWARN\tCan't read ActiveDirectory", run.Log);
                Assert.Contains("\tINFO\tReading ActiveDirectory Objects", run.Log);
                // With the template's DEBUG level, DEBUG lines would be present, so their absence
                // shows the INFO level filters the application log.
                Assert.DoesNotContain("\tDEBUG\t", run.Log);
                Assert.Contains("Subject: Dravotec DirSync Error Message", run.Mails.Single());
                // At WARN, the event log receives the warning, while the LogOptions text must stay
                // out of it.
                Assert.Contains("Can't read ActiveDirectory", run.Events);
                Assert.DoesNotContain("LogOptions", run.Events);
            }
        }

        [Fact]
        public void ReportMailFollowsTheFeedbackType()
        {
            // POSITIVE feedback mails a report after a successful pass, and that mail is the only
            // one expected.
            using (SyncRun run = Start(Lists(("Reported", "MANAGEDMAIL", AddressMapping, "")), c => c.Replace("Type=\"BOTH\"", "Type=\"POSITIVE\"")))
            {
                Assert.True(run.WaitFor(() => run.Mails.Length > 0), run.Log);
                string report = run.Mails.Single();
                Assert.Contains("Subject: Dravotec DirSync Report", report);
                Assert.Contains("MANAGEDMAIL", report);
                Assert.Contains("Number of valid Addresses        : 5", report);
                Assert.Contains("Data stored to file              : Reported.txt", report);
            }
            // For NEGATIVE and OFF, a successful pass must send no mail at all.
            foreach (string type in new[] { "NEGATIVE", "OFF" })
            {
                SyncRun run = Start(Lists(("Quiet", "MANAGEDMAIL", AddressMapping, "")), c => c.Replace("Type=\"BOTH\"", "Type=\"" + type + "\""));
                using (run)
                {
                    Assert.True(run.WaitFor(() => run.Log.Contains("Data stored to file: Quiet.txt")), run.Log);
                }
                // This is checked only after Dispose, which waits for the log to settle and calls
                // OnStop, so a late mail would already be stored.
                Assert.Empty(run.Mails);
            }
        }

        [Fact]
        public void SavedConfigIsReReadAndFileEventsAreLogged()
        {
            // OnStart's watcher watches the exe's folder
            using (SyncRun run = Start(Lists(("Watched", "MANAGEDMAIL", AddressMapping, "")), null, "", Path.Combine(CalvoTor.ApplicationRootPath, "WatchedConfig.xml")))
            {
                try
                {
                    Assert.True(run.WaitFor(() => run.Log.Contains("Data stored to file: Watched.txt")), run.Log);
                    // Renaming the output in the saved config makes the re-read visible: a later
                    // pass logging Saved.txt can only come from the new text.
                    string config = File.ReadAllText(run.ConfigFile).Replace("Watched.txt", "Saved.txt");
                    File.WriteAllText(run.ConfigFile, config);
                    Assert.True(run.WaitFor(() => run.Log.Contains("Data stored to file: Saved.txt")), run.Log);
                    Assert.Contains("Config File changed: " + run.ConfigFile, run.Log);
                    Assert.Contains("Re-read Configuration file", run.Log);

                    // A copy is written elsewhere first, so that moving it back after the deletion
                    // produces a created or renamed event for the same path.
                    string other = Path.Combine(CalvoTor.ApplicationRootPath, "other.xml");
                    File.WriteAllText(other, config);
                    File.Delete(run.ConfigFile);
                    Assert.True(run.WaitFor(() => run.Log.Contains("Config File deleted: " + run.ConfigFile)), run.Log);
                    // Mono's watcher may report a rename as a deletion and a creation, or as a rename
                    File.Move(other, run.ConfigFile);
                    Assert.True(run.WaitFor(() => run.Log.Contains("Config File created: " + run.ConfigFile) || run.Log.Contains("Config File renamed: " + run.ConfigFile)), run.Log);
                }
                finally
                {
                    // The config lives in the application folder rather than the run's temporary
                    // data path, so it must be removed here or it would remain for later runs.
                    File.Delete(run.ConfigFile);
                }
            }
        }

        [Fact]
        public void PassesAreArchivedAndOldLogsAndArchivesDeleted()
        {
            // The two retention attributes are inserted into the Options element by prefixing them
            // to its ApplicationLogLevel attribute.
            Func<string, string> keep = config => config.Replace("ApplicationLogLevel=", "FileArchivingDays=\"2\" LogRotationDays=\"3\" ApplicationLogLevel=");
            using (SyncRun run = Start(Lists(("Archived", "MANAGEDMAIL", AddressMapping, "")), keep))
            {
                Assert.True(run.WaitFor(() => run.Log.Contains("Data stored to file: Archived.txt")), run.Log);
                // Single requires exactly one archived copy of this list, named after its type and
                // list name plus a suffix.
                string archived = Directory.GetFiles(Path.Combine(run.DataPath, "Archive"), "MANAGEDMAIL_Archived_*.txt").Single();
                Assert.Equal(File.ReadAllBytes(Path.Combine(run.DataPath, "Archived.txt")), File.ReadAllBytes(archived));

                // deletion runs after every pass, by the time each file was last accessed
                string[] old = { Path.Combine(run.DataPath, "Archive", "old.txt"), Path.Combine(run.DataPath, "Logs", "old.txt") };
                string[] recent = { Path.Combine(run.DataPath, "Archive", "recent.txt"), Path.Combine(run.DataPath, "Logs", "recent.txt") };
                // Index 0 is Archive, with 2 days kept: a file 3 days old goes and one 1 day old
                // stays. Index 1 is Logs, with 3 days kept: 4 days goes and 2 stays.
                int[] oldDays = { 3, 4 }, recentDays = { 1, 2 };
                for (int i = 0; i < 2; i++)
                {
                    File.WriteAllText(recent[i], "");
                    File.SetLastAccessTime(recent[i], DateTime.Now.AddDays(-recentDays[i]));
                    File.WriteAllText(old[i], "");
                    File.SetLastAccessTime(old[i], DateTime.Now.AddDays(-oldDays[i]));
                }
                Assert.True(run.WaitFor(() => !old.Any(File.Exists)), run.Log);
                Assert.True(recent.All(File.Exists));
                // The archive written by this pass is new, so the age-based deletion must leave
                // it.
                Assert.True(File.Exists(archived));
            }
        }

        [Fact]
        public void ADataPathThatCannotBeCreatedFallsBackToTheApplicationFolder()
        {
            // GetTempFileName creates a real file, so the configured data path under it cannot be
            // created as a folder.
            string file = Path.GetTempFileName();
            string list = Path.Combine(CalvoTor.ApplicationRootPath, "Fallback.txt");
            // run.Log reads under the run's data path, which is not used here, so the log is read
            // from the application folder directly.
            string log = Path.Combine(CalvoTor.ApplicationRootPath, "Logs", "log_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
            Func<string, string> underAFile = config => config.Replace("CustomDataPath=\"DATAPATH\"", "CustomDataPath=\"" + file + "/data\"");
            try
            {
                using (SyncRun run = Start(Lists(("Fallback", "MANAGEDMAIL", AddressMapping, "")), underAFile))
                {
                    Assert.True(run.WaitFor(() => ReadShared(log).Contains("Data stored to file: Fallback.txt")));
                    Assert.True(File.Exists(list));
                }
            }
            finally
            {
                // Everything the fallback wrote into the application folder is removed, so later
                // runs start without it.
                File.Delete(list);
                Directory.Delete(Path.Combine(CalvoTor.ApplicationRootPath, "Logs"), true);
                if (Directory.Exists(Path.Combine(CalvoTor.ApplicationRootPath, "Archive")))
                {
                    Directory.Delete(Path.Combine(CalvoTor.ApplicationRootPath, "Archive"), true);
                }
            }
        }

        [Fact]
        public void EncryptedPasswordsAreDecryptedForTheBindAndTheUpload()
        {
            new Config();
            string secret = EncryptionHelper.EncryptString("secret");
            Assert.NotEqual("secret", secret);
            // Replace changes every Password="secret", so both the LDAP and the Upload credentials
            // get the encrypted value, and the SMTP credential gains an encrypted login.
            Func<string, string> encrypted = config => config.Replace("Password=\"secret\"", "Password=\"" + secret + "\"")
                .Replace("Port=\"12525\"", "Port=\"12525\" UserId=\"mailer\" Password=\"" + EncryptionHelper.EncryptString("mail") + "\"");
            using (SyncRun run = Start(Lists(("Encrypted", "MANAGEDMAIL", AddressMapping, "")), encrypted))
            {
                Assert.True(run.WaitFor(() => run.Mails.Length > 0), run.Log);
                // The search count shows the LDAP bind worked, the equal upload bytes show the
                // upload login worked, and the mail waited for above shows the SMTP login worked.
                Assert.Contains("Searchresults: 6", run.Log);
                Assert.Equal(File.ReadAllBytes(Path.Combine(run.DataPath, "Encrypted.txt")), File.ReadAllBytes(run.Uploads("rmx").Single()));
            }
        }
    }
}
