/*
 * Runs as a Windows service that picks which XML config file to use, then starts a sync worker
 * thread and a file-system watch thread, and aborts both when the service stops. The config file
 * is chosen in order: the default next to the executable, then a name from an ini file, then the
 * first start argument, with each later source replacing the earlier one when its file exists.
 * Paths, the logger and the volatile reload flag are static, so both worker threads can reach
 * them. The same file also defines DirSyncInformation, a data object that can be written out as
 * XML or JSON.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.ServiceProcess;
using System.Timers;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;

namespace CalvoTor
{
    public class CalvoTor : ServiceBase
    {
        #region State

        private Thread SyncThread = null;
        private Thread WatchThread = null;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Volatile, so a write made on one thread is seen by the others without a lock.
        /// </summary>
        public static volatile Boolean ForceConfigReRead = false;

        /// <summary>
        /// Folder of the running assembly, and the first place searched for the ini file and for
        /// relative config names.
        /// </summary>
        public static string ApplicationRootPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        public static string ConfigFileName = ApplicationRootPath + @"\CalvoTorConfig.xml";

        /// <summary>
        /// Folder under the machine-wide application data location, searched after
        /// ApplicationRootPath.
        /// </summary>
        public static string ApplicationDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Dravotec\DirSync";
        public static string CustomDataPath = "";
        public static bool UseApplicationDataPath = false;

        public static string ApplicationVersion;
        public static Logger DirSyncLogger = Logger.Instance;

        #endregion

        #region Instantiation

        public CalvoTor()
        {
            InitializeComponent();

            this.CanHandlePowerEvent = true;
            this.CanHandleSessionChangeEvent = true;
            this.CanPauseAndContinue = false;
            this.CanShutdown = true;
            this.CanStop = true;

            ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() + "." + Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString() + "." + Assembly.GetExecutingAssembly().GetName().Version.MinorRevision.ToString() + " (build " + Assembly.GetExecutingAssembly().GetName().Version.Build.ToString() + ")";
        }

        #endregion

        private static void Main(string[] args)
        {
            // Registered before ServiceBase.Run, so an unhandled exception on any thread, the
            // worker threads included, reaches the handler.
            AppDomain.CurrentDomain.UnhandledException += AppDomainExceptionHandler;
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new CalvoTor()
            };
            ServiceBase.Run(ServicesToRun);
        }

        private static void AppDomainExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            CalvoTor.DirSyncLogger.LogIt(null, "Unhandled Exception: " + args.ExceptionObject.ToString(), Logger.LogLevel.DEBUG, Logger.LogType.BOTH);
            // Ends the process with exit code -1 after logging instead of letting it continue.
            Environment.Exit(-1);
        }

        protected override void OnStart(string[] args)
        {
            WatchFileSystem WatchFileObject;

            // The ini file in the executable folder wins; the one in the data folder is read only
            // when the first is absent.
            IniFileHandling iniFile = null;
            if (File.Exists(ApplicationRootPath + @"\CalvoTor.ini"))
            {
                iniFile = new IniFileHandling(ApplicationRootPath + @"\CalvoTor.ini");
            }
            else if (File.Exists(ApplicationDataPath + @"\CalvoTor.ini"))
            {
                iniFile = new IniFileHandling(ApplicationDataPath + @"\CalvoTor.ini");
            }
            if (iniFile != null)
            {
                // The value is tried as given, then under the executable folder, then under the
                // data folder. If none of these exists, ConfigFileName keeps its previous value.
                string FileName = iniFile.ReadValue("CalvoTor", "AlternativeConfigFileName");
                if (File.Exists(FileName))
                {
                    ConfigFileName = FileName;
                }
                else if (File.Exists(ApplicationRootPath + @"\" + FileName))
                {
                    ConfigFileName = ApplicationRootPath + @"\" + FileName;
                }
                else if (File.Exists(ApplicationDataPath + @"\" + FileName))
                {
                    ConfigFileName = ApplicationDataPath + @"\" + FileName;
                }
            }

            // override default config file path if there is a parameter for that
            if (args != null && args.Length > 0 && args[0].Trim().Length > 0)
            {
                // Runs after the ini lookup, so a start argument naming an existing file overrides
                // the ini setting. It uses the same three-place search order.
                if (File.Exists(args[0].Trim()))
                {
                    ConfigFileName = args[0].Trim();
                }
                else if (File.Exists(ApplicationRootPath + @"\" + args[0].Trim()))
                {
                    ConfigFileName = ApplicationRootPath + @"\" + args[0].Trim();
                }
                else if (File.Exists(ApplicationDataPath + @"\" + args[0].Trim()))
                {
                    ConfigFileName = ApplicationDataPath + @"\" + args[0].Trim();
                }
            }

            DirSync dirSyncObject = new DirSync();
            SyncThread = new Thread(dirSyncObject.Run);

            // The service's event log is given to the logger before the sync thread starts, so log
            // calls from that thread can reach it.
            CalvoTor.DirSyncLogger.SystemEventLog = this.EventLog;
            SyncThread.Start();

            WatchFileObject = new WatchFileSystem(ApplicationRootPath);
            WatchThread = new Thread(WatchFileObject.Run);
            WatchThread.Start();
        }
        protected override void OnStop()
        {
            CalvoTor.DirSyncLogger.LogIt(null, "Request ServiceControlManager: STOP", Logger.LogLevel.DEBUG, Logger.LogType.BOTH);
            // Abort raises ThreadAbortException inside each worker; the sync thread is stopped
            // before the watch thread.
            SyncThread.Abort();
            SyncThread = null;
            WatchThread.Abort();
            WatchThread = null;
        }

        #region Service Setup

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "CalvoTor";
        }

        #endregion

    }

    /// <summary>
    /// The Xml and DataContract attributes let both XmlSerializer and DataContractJsonSerializer
    /// handle this type under the same element names.
    /// </summary>
    [Serializable, DataContract(Name = "DirSyncInformation")]
    [XmlRoot("DirSyncInformation")]
    public class DirSyncInformation
    {

        /// <summary>
        /// XmlSerializer needs a parameterless constructor. Passing nulls gives CustomerCode null,
        /// ServiceType def and an empty Statistics.
        /// </summary>
        public DirSyncInformation()
            : this(null, null)
        { }

        /// <summary>
        /// Clear sets the defaults first, so only non-null arguments change them.
        /// </summary>
        public DirSyncInformation(string customerCode, DirSync.URLServiceType? serviceType)
        {
            Clear();

            if (serviceType.HasValue)
                this.ServiceType = (DirSync.URLServiceType)serviceType;
            if (customerCode != null)
                this.CustomerCode = customerCode;

            // create an empty statistic object
            this.Statistics = new StatisticalInformation();
        }

        #region Properties

        [XmlElement("CustomerCode"), DataMember]
        public string CustomerCode { get; set; }

        [XmlElement("ServiceType"), DataMember]
        public DirSync.URLServiceType ServiceType { get; set; }

        [XmlElement("Statistics"), DataMember]
        public StatisticalInformation Statistics { get; set; }

        #endregion

        /// <summary>
        /// Sets Statistics to null; the constructor then gives it a new StatisticalInformation.
        /// </summary>
        public void Clear()
        {
            this.CustomerCode = null;
            this.ServiceType = DirSync.URLServiceType.def;
            this.Statistics = null;
        }

        public String Write()
        {
            return (Write(System.Text.Encoding.UTF8));
        }

        public String Write(System.Text.Encoding xmlEncoding)
        {
            // NumberOfUsersPerCostCenter is refilled from UserPerCostCenter just before
            // serializing, so the output shows the current per-cost-center counts.
            this.Statistics.NumberOfUsersPerCostCenter = this.Statistics.GetKeyValueArray(this.Statistics.UserPerCostCenter);

            XmlSerializer serializer = new XmlSerializer(typeof(DirSyncInformation));
            Stream xmlStream = new MemoryStream();
            serializer.Serialize(xmlStream, this);
            xmlStream.Flush();

            string XMLString;
            XMLString = CommonFunctions.StreamToString(xmlStream);

            xmlStream.Close();

            return (XMLString);
        }

        public String WriteJson()
        {
            return (WriteJson(System.Text.Encoding.UTF8));
        }

        public String WriteJson(System.Text.Encoding xmlEncoding)
        {
            // format statistics for nicer output in JSON
            this.Statistics.NumberOfUsersPerCostCenter = this.Statistics.GetKeyValueArray(this.Statistics.UserPerCostCenter);

            // The serializer is built from GetType(), so the members marked DataMember are written
            // out.
            System.Runtime.Serialization.Json.DataContractJsonSerializer serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(this.GetType());
            Stream jsonStream = new MemoryStream();
            serializer.WriteObject(jsonStream, this);
            jsonStream.Flush();

            string JsonString;
            JsonString = CommonFunctions.StreamToString(jsonStream);

            jsonStream.Close();

            return (JsonString);
        }
    }
}
