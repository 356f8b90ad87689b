using System;
using System.IO;
using System.Linq;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CalvoTor.Tests
{
    /// <summary>
    /// Runs DirSync.Run on a thread, as OnStart does, with a config of its own against the
    /// stand-ins that tests/run.sh starts (LDAP 13389, upload 18081, SMTP 12525).
    /// </summary>
    internal sealed class SyncRun : IDisposable
    {
        public static readonly string StandIns = Environment.GetEnvironmentVariable("CALVOTOR_STANDINS")
            ?? throw new InvalidOperationException("Run the tests through tests/run.sh, which starts the stand-ins.");

        // {0} is the data path, {1} the test's own sections
        public const string Template = @"<?xml version=""1.0"" encoding=""utf-8""?>
<Config>
  <Information CustomerName=""Test"" CustomerNumber=""10001"" />
  <Options ConfigFileType=""CalvoTor"" ConfigFileVersion=""2.5"" UseApplicationDataPath=""false"" CustomDataPath=""{0}"" ApplicationLogLevel=""DEBUG"" EventLogLevel=""NONE"" />
  <EMailFeedback Type=""BOTH"" ToAddress=""admin@example.com"" FromAddress=""calvotor@example.com"" CredentialName=""SMTP"" />
  <Servers>
    <Server Name=""AD"" ServerAddress=""127.0.0.1:13389/dc=example,dc=com"" CredentialName=""LDAP"" />
  </Servers>
  <Credentials>
    <Credential Name=""LDAP"" UserId=""cn=admin,dc=example,dc=com"" Password=""secret"" />
    <Credential Name=""Upload"" UserId=""customer"" Password=""secret"" ServerAddress=""http://127.0.0.1:18081/"" />
    <Credential Name=""SMTP"" ServerAddress=""127.0.0.1"" Port=""12525"" />
  </Credentials>
  <DirectoryRequests>
    <DirectoryRequest Name=""All"" SearchFilter=""(|(objectClass=user)(objectClass=group))"" />
  </DirectoryRequests>
  <Intervals>
    <Interval Name=""Now"" Type=""MINUTE"" Value=""60"" InitialTime=""00:00"" />
  </Intervals>
  {1}
</Config>";

        public const string AddressMapping = @"
        <FieldMapping Name=""Primary"" Active=""true"" Type=""PRIMARYADDRESS"" ContentType=""FIELDCONTENT"" DataSourceFieldName=""mail"" />
        <FieldMapping Name=""Alias"" Active=""true"" Type=""ALIASADDRESS"" ContentType=""FIELDCONTENT_SMTP_LC"" DataSourceFieldName=""proxyAddresses"" />";

        private readonly Thread thread;
        public readonly string DataPath;
        public readonly string ConfigFile;

        private SyncRun(string config)
        {
            foreach (string old in new[] { "store", "mail/new" }.Select(d => Path.Combine(StandIns, d)).Where(Directory.Exists))
            {
                Directory.Delete(old, true);
                Directory.CreateDirectory(old);
            }
            DataPath = Path.Combine(Path.GetTempPath(), "calvotor-run-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataPath);
            ConfigFile = Path.Combine(DataPath, "CalvoTorConfig.xml");
            File.WriteAllText(ConfigFile, string.Format(config, DataPath));
            CalvoTor.ConfigFileName = ConfigFile;
            thread = new Thread(new DirSync().Run);
            thread.Start();
        }

        /// <summary>
        /// Starts a run whose config is the template with the given sections; edit may change the
        /// whole text before it is written.
        /// </summary>
        public static SyncRun Start(string sections, Func<string, string> edit = null)
        {
            string config = Template.Replace("{1}", sections.Replace("{", "{{").Replace("}", "}}"));
            return new SyncRun(edit == null ? config : edit(config));
        }

        public static string Sync(string name, string type, string mapping, string attributes = "")
        {
            return string.Format(@"<SyncConfigs><SyncConfig Name=""{0}"" Active=""true"" SyncType=""{1}"" CustomerNumber=""10001"" CredentialName=""Upload"" ServerName=""AD"" DirectoryRequestName=""All"" MappingName=""{0}"" WriteToFileName=""{0}.txt"" IntervalName=""Now"" {3} /></SyncConfigs>
<Mappings><Mapping Name=""{0}"" SyncType=""{1}""><FieldMappings>{2}</FieldMappings></Mapping></Mappings>", name, type, mapping, attributes);
        }

        public bool WaitFor(Func<bool> done, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                if (done())
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }

        public string Log { get { return ReadShared(Path.Combine(DataPath, "Logs", "log_" + DateTime.Now.ToString("yyyyMMdd") + ".txt")); } }

        public string Output(string name) { return ReadShared(Path.Combine(DataPath, name)); }

        public string[] Uploads(string type)
        {
            string folder = Path.Combine(StandIns, "store", type);
            return Directory.Exists(folder) ? Directory.GetFiles(folder).OrderBy(f => f).ToArray() : new string[0];
        }

        public string[] Mails
        {
            get
            {
                string folder = Path.Combine(StandIns, "mail", "new");
                return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(ReadShared).ToArray() : new string[0];
            }
        }

        private static string ReadShared(string path)
        {
            if (!File.Exists(path))
            {
                return "";
            }
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        public void Dispose()
        {
            thread.Abort();
            thread.Join();
        }
    }
}
