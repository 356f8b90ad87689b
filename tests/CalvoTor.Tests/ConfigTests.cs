/*
 * Tests Config against small XML files written to temporary paths. Check sorts a file by
 * existence, type and version, Read loads its sections into one instance, Interval turns
 * InitialTime into an hour, and GetProxy builds a WebProxy from a named credential.
 */
using System.IO;
using Xunit;

namespace CalvoTor.Tests
{
    public class ConfigTests
    {
        private static string WriteTemp(string content)
        {
            // Each call leaves a new file behind; nothing here deletes it.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void CheckReportsTypeAndVersion()
        {
            Config config = new Config();
            // The cases go from a missing path, to a wrong ConfigFileType with a version present,
            // to the right type without a version; only the last file passes.
            Assert.Equal(Config.XMLFileCheckResult.CheckResult.FileNotFound, config.Check("/nonexistent/CalvoTorConfig.xml").Result);
            Assert.Equal(Config.XMLFileCheckResult.CheckResult.WrongFileType, config.Check(WriteTemp("<Config><Options ConfigFileType=\"Other\" ConfigFileVersion=\"2.5\"/></Config>")).Result);
            Assert.Equal(Config.XMLFileCheckResult.CheckResult.NoVersion, config.Check(WriteTemp("<Config><Options ConfigFileType=\"CalvoTor\"/></Config>")).Result);
            Config.XMLFileCheckResult ok = config.Check(WriteTemp("<Config><Options ConfigFileType=\"CalvoTor\" ConfigFileVersion=\"2.5\"/></Config>"));
            Assert.Equal(Config.XMLFileCheckResult.CheckResult.OK, ok.Result);
            // The version comes back as the decimal 2.5, not as text.
            Assert.Equal(2.5M, ok.Version);
        }

        [Fact]
        public void ReadLoadsSectionsFromAFile()
        {
            string path = WriteTemp(
                "<Config>" +
                "<Options ConfigFileType=\"CalvoTor\" ConfigFileVersion=\"2.5\" ApplicationLogLevel=\"DEBUG\"/>" +
                "<EMailFeedback Type=\"BOTH\" ToAddress=\"admin@example.com\"/>" +
                "<SyncConfigs><SyncConfig Name=\"mm\" Active=\"true\" SyncType=\"MANAGEDMAIL\" IntervalName=\"now\" Separator=\"\\t\"/></SyncConfigs>" +
                "<Intervals><Interval Name=\"now\" Type=\"MINUTE\" Value=\"5\" InitialTime=\"00:00\"/></Intervals>" +
                "</Config>");
            Config config = new Config();
            Assert.True(config.Read(path));
            Assert.NotNull(config.ReadingTimeStamp);
            Assert.Equal(path, config.Filename);
            Assert.Equal(Config.GenericOptions.LogLevel.DEBUG, config.Options.ApplicationLogLevel);
            Assert.Equal(Config.MailFeedback.FeedbackType.BOTH, config.EMailFeedback.Type);
            Assert.Equal(Config.SyncConfig.DirSyncType.MANAGEDMAIL, config.SyncConfigs[0].SyncType);
            // The backslash-t written in the attribute comes back as a real tab character.
            Assert.Equal("\t", config.SyncConfigs[0].Separator);
            Assert.Equal(0, config.GetNextSyncEntry());

            // The same instance is reused: an unknown log level makes Read return false and clears
            // the time stamp the successful read had set.
            Assert.False(config.Read(WriteTemp("<Config><Options ApplicationLogLevel=\"LOUD\"/></Config>")));
            Assert.Null(config.ReadingTimeStamp);
        }

        [Fact]
        public void IntervalsWithoutOrAtTheEndOfADayStartAtMidnight()
        {
            // no InitialTime, and "24:00", both read as 00:00, so a first run is due at once
            foreach (string initialTime in new[] { "", "24:00" })
            {
                Config.Interval interval = new Config.Interval();
                interval.Type = Config.Interval.IntervalType.DAY;
                interval.Value = 1;
                interval.InitialTime = initialTime;
                Assert.Equal(0, interval.Hours);
                // With no previous run passed in, the interval counts as expired.
                Assert.True(interval.IsExpired(null));
            }
        }

        [Fact]
        public void ProxiesTakeTheirOwnUserOrTheDefaultCredentials()
        {
            Config config = new Config();
            // Both proxies point at the same server and ask for default credentials; only the
            // first is given a user.
            config.Credentials = new[] { new Config.Credential(), new Config.Credential() };
            foreach (Config.Credential proxy in config.Credentials)
            {
                proxy.ServerAddress = "127.0.0.1";
                proxy.Port = 3128;
                proxy.UseDefaultCredentials = true;
            }
            config.Credentials[0].Name = "User";
            config.Credentials[0].UserId = "proxyuser";
            config.Credentials[0].Password = "proxy secret";
            config.Credentials[1].Name = "Default";

            System.Net.WebProxy user = config.GetProxy("User");
            Assert.Equal("127.0.0.1:3128", user.Address.Authority);
            // A user id on the credential wins over UseDefaultCredentials, so the proxy carries
            // its own NetworkCredential.
            Assert.False(user.UseDefaultCredentials);
            System.Net.NetworkCredential credential = (System.Net.NetworkCredential)user.Credentials;
            Assert.Equal("proxyuser", credential.UserName);
            // a plain password is handed on as it stands
            Assert.Equal("proxy secret", credential.Password);
            // The credential without a user keeps the default credentials.
            Assert.True(config.GetProxy("Default").UseDefaultCredentials);
        }
    }
}
