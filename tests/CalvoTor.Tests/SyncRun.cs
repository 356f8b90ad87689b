using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CalvoTor.Tests
{
    /// <summary>
    /// Starts the service's OnStart with a config of its own against the stand-ins that
    /// tests/run.sh starts (LDAP 13389, upload 18081, SMTP 12525), and ends it with OnStop.
    /// </summary>
    internal sealed class SyncRun : IDisposable
    {
        public static readonly string StandIns = Environment.GetEnvironmentVariable("CALVOTOR_STANDINS")
            ?? throw new InvalidOperationException("Run the tests through tests/run.sh, which starts the stand-ins.");

        // DATAPATH stands for the run's data path, {1} for the test's own sections
        public const string Template = @"<?xml version=""1.0"" encoding=""utf-8""?>
<Config>
  <Information CustomerName=""Test"" CustomerNumber=""10001"" />
  <Options ConfigFileType=""CalvoTor"" ConfigFileVersion=""2.5"" UseApplicationDataPath=""false"" CustomDataPath=""DATAPATH"" ApplicationLogLevel=""DEBUG"" EventLogLevel=""NONE"" />
  <EMailFeedback Type=""BOTH"" ToAddress=""admin@example.com"" FromAddress=""calvotor@example.com"" CredentialName=""SMTP"" />
  <Servers>
    <Server Name=""AD"" ServerAddress=""127.0.0.1:13389/dc=example,dc=com"" CredentialName=""LDAP"" />
  </Servers>
  <Credentials>
    <Credential Name=""LDAP"" UserId=""cn=admin,dc=example,dc=com"" Password=""secret"" />
    <Credential Name=""Upload"" UserId=""customer"" Password=""secret"" ServerAddress=""http://127.0.0.1:18081/"" />
    <Credential Name=""SMTP"" ServerAddress=""127.0.0.1"" Port=""12525"" />
    <!--CREDENTIALS-->
  </Credentials>
  <DirectoryRequests>
    <DirectoryRequest Name=""All"" SearchFilter=""(|(objectClass=user)(objectClass=group))"" />
    <DirectoryRequest Name=""Users"" SearchFilter=""(objectClass=user)"" />
  </DirectoryRequests>
  <Intervals>
    <Interval Name=""Now"" Type=""MINUTE"" Value=""60"" InitialTime=""00:00"" />
  </Intervals>
  {1}
</Config>";

        public static readonly string AddressMapping = Field("PRIMARYADDRESS", "mail") + Field("ALIASADDRESS", "proxyAddresses", "FIELDCONTENT_SMTP_LC");

        private readonly CalvoTor service;
        private readonly string[] earlier;
        public readonly string DataPath;
        public readonly string ConfigFile;

        private SyncRun(string config, string configFile)
        {
            earlier = Files("store").Concat(Files("mail")).Concat(Files("eventlog")).ToArray();
            DataPath = Path.Combine(Path.GetTempPath(), "calvotor-run-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataPath);
            ConfigFile = configFile ?? Path.Combine(DataPath, "CalvoTorConfig.xml");
            File.WriteAllText(ConfigFile, config.Replace("DATAPATH", DataPath));
            // OnStart takes the config from its first parameter and starts the sync and watch threads
            service = new CalvoTor();
            Call("OnStart", new object[] { new[] { ConfigFile } });
        }

        private object Call(string method, object[] parameters)
        {
            return typeof(CalvoTor).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, parameters);
        }

        /// <summary>
        /// Starts a run whose config is the template with the given sections and further
        /// credentials; edit may change the whole text before it is written. DATAPATH stands for
        /// the run's data path, where the config is written unless another file is given.
        /// </summary>
        public static SyncRun Start(string sections, Func<string, string> edit = null, string credentials = "", string configFile = null)
        {
            string config = Template.Replace("{1}", sections).Replace("<!--CREDENTIALS-->", credentials);
            return new SyncRun(edit == null ? config : edit(config), configFile);
        }

        /// <summary>
        /// SyncConfigs and Mappings for lists of the given names, types, field mappings and further
        /// SyncConfig attributes, which replace the defaults (NAME.txt, credential Upload, request
        /// All, interval Now). A comment NAME inside each SyncConfig can be replaced by children.
        /// </summary>
        public static string Lists(params (string Name, string Type, string Mapping, string Attributes)[] lists)
        {
            string syncs = "", mappings = "";
            foreach (var list in lists)
            {
                string attributes = list.Attributes;
                foreach (string pair in new[] { "CustomerNumber=\"10001\"", "CredentialName=\"Upload\"", "ServerName=\"AD\"", "DirectoryRequestName=\"All\"",
                    "MappingName=\"" + list.Name + "\"", "WriteToFileName=\"" + list.Name + ".txt\"", "IntervalName=\"Now\"" })
                {
                    if (!attributes.Contains(pair.Substring(0, pair.IndexOf('=') + 1)))
                    {
                        attributes += " " + pair;
                    }
                }
                syncs += string.Format(@"<SyncConfig Name=""{0}"" Active=""true"" SyncType=""{1}"" {2}><!--{0}--></SyncConfig>", list.Name, list.Type, attributes);
                mappings += string.Format(@"<Mapping Name=""{0}"" SyncType=""{1}""><FieldMappings>{2}</FieldMappings></Mapping>", list.Name, list.Type, list.Mapping);
            }
            return "<SyncConfigs>" + syncs + "</SyncConfigs><Mappings>" + mappings + "</Mappings>";
        }

        public static string Field(string type, string source, string content = "FIELDCONTENT", string attributes = "")
        {
            return string.Format(@"<FieldMapping Name=""{0}{1}"" Active=""true"" Type=""{0}"" ContentType=""{2}"" DataSourceFieldName=""{1}"" {3} />", type, source, content, attributes);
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

        // what the stand-ins stored since this run started
        private string[] Files(string folder)
        {
            folder = Path.Combine(StandIns, folder);
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Except(earlier ?? new string[0]).OrderBy(f => f).ToArray() : new string[0];
        }

        public string[] Uploads(string type) { return Files(Path.Combine("store", type)); }

        public string[] Mails { get { return Files(Path.Combine("mail", "new")).Select(ReadShared).ToArray(); } }

        public string Events { get { return string.Concat(Files("eventlog").Select(ReadShared)); } }

        internal static string ReadShared(string path)
        {
            if (!File.Exists(path))
            {
                return "";
            }
            // Mono makes the service's appends fail while this process holds the file open, even
            // when shared; cat takes no part in that check
            ProcessStartInfo cat = new ProcessStartInfo("cat", "\"" + path + "\"") { RedirectStandardOutput = true, UseShellExecute = false, StandardOutputEncoding = Encoding.UTF8 };
            using (Process reader = Process.Start(cat))
            {
                string text = reader.StandardOutput.ReadToEnd();
                reader.WaitForExit();
                return text;
            }
        }

        public void Dispose()
        {
            Thread sync = (Thread)typeof(CalvoTor).GetField("SyncThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
            if (sync == null)
            {
                return;
            }
            // Mono may not end a thread that is aborted inside an HTTP or SMTP call: let the pass
            // finish, until the log stays the same for half a second
            for (int i = 0, last = -1; i < 10 && Log.Length != last; i++)
            {
                last = Log.Length;
                Thread.Sleep(500);
            }
            Call("OnStop", null);
            sync.Join(10000);
        }
    }
}
