/*
 * Writes log lines for the whole program through one shared instance. Each entry is filtered by
 * level, then appended to a daily text file, sent to a Windows event log, or both, and warnings
 * and errors can also trigger a service mail. File names keep a [DATE] placeholder that the name
 * properties replace with today's date on each read, so output moves to a new file when the day
 * changes, and WriteToFile marks the switch in both files. Static fields remember the last file
 * written, and one lock object guards both instance creation and file writes.
 */
using System;
using System.Diagnostics;
using System.IO;


namespace CalvoTor
{
    public sealed class Logger
    {
        /// <summary>
        /// Thresholds compare by these numbers with &gt;=, so setting ApplicationLogLevel to WARN
        /// drops INFO (6) but keeps ERROR (8). A threshold of NONE lets every level except NONE
        /// through.
        /// </summary>
        public enum LogLevel
        {
            NONE = 0,
            FINETRACE = 2,
            TRACE = 3,
            DEBUG = 5,
            INFO = 6,
            WARN = 7,
            ERROR = 8,
            FATAL = 9
        }

        public enum LogType
        {
            FILELOG = 1,
            EVENTLOG = 2,
            BOTH = 3
        };

        private int logRotationDays;
        private LogLevel applicationLogLevel;
        private LogLevel eventLogLevel;

        private string logFilePath;
        private string logFileName;
        private string logSkippedEntriesFileName;

        private EventLog systemEventLog;

        private string separator = "\t";

        /// <summary>
        /// volatile lets the unlocked null check in Instance see a fully built object. syncRoot is
        /// also the lock taken by WriteToFile.
        /// </summary>
        private static volatile Logger instance;
        private static object syncRoot = new Object();

        /// <summary>
        /// Static, so the last file name survives across calls. An empty value means nothing has
        /// been written yet in this process.
        /// </summary>
        private static string lastWrittenLogFile = "";
        private static string lastWrittenSkippedEntriesLogFile = "";

        private Logger()
        {
            SetDefaults();
        }// constructor

        /// <summary>
		/// Singleton Pattern for better Performance.
		/// </summary>
		public static Logger Instance  
		{
			get 
			{
				if (instance == null) 
				{
					lock (syncRoot) 
					{
						// Checked again inside the lock because another thread may have created
						// the instance between the first check and taking the lock.
						if (instance == null) 
						{
							instance = new Logger();
						}// if

					}// lock

				}// if
                return instance;
			}// get
        }// Instance

        /// <summary>
        /// PUBLIC PROPERTIES
        /// </summary>
        public int LogRotationDays { get { return logRotationDays; } set { logRotationDays = value; } }
        public LogLevel ApplicationLogLevel { get { return applicationLogLevel; } set { applicationLogLevel = value; } }
        public LogLevel EventLogLevel { get { return eventLogLevel; } set { eventLogLevel = value; } }

        public string LogFilePath { get { return logFilePath; } set { logFilePath = value; } }
        /// <summary>
        /// The getter returns the name with [DATE] filled in, while the setter stores raw text.
        /// Keeping the placeholder in the stored name is what makes the file change daily.
        /// </summary>
        public string LogFileName { get { return Filter(logFileName); } set { logFileName = value; } }
        public string LogSkippedEntriesFileName { get { return Filter(logSkippedEntriesFileName); } set { logSkippedEntriesFileName = value; } }

        public System.Diagnostics.EventLog SystemEventLog { get { return systemEventLog; } set { systemEventLog = value; } }

        /// <summary>
        /// With both levels at NONE, every entry except NONE passes the &gt;= checks in LogIt. The
        /// skipped-entries name is left as it was.
        /// </summary>
        public void Clear()
        {
            logRotationDays = 0;
            applicationLogLevel = LogLevel.NONE;
            eventLogLevel = LogLevel.NONE;

            logFilePath = "";
            logFileName = "";

            systemEventLog = null;
        }// Clear

        public void SetDefaults()
        {
            logRotationDays = 30;
            applicationLogLevel = LogLevel.INFO;
            eventLogLevel = LogLevel.INFO;
            SetDefaultPath();
            SetDefaultFile();
        }// SetDefaults()

        public string SetDefaultPath()
        {
            this.logFilePath = DirSync.GetDataPath("\\Logs");
            return this.LogFilePath;
        }// GetDefaultPath

        public string SetDefaultFile()
        {
            if (this.LogFilePath.Trim().Length == 0)
            {
                SetDefaultPath();
            }
            // Example: with a path ending in Logs, the name becomes Logs\log_[DATE].txt, which
            // reads back as log_ plus an eight-digit yyyyMMdd date.
            this.logFileName = this.LogFilePath + "\\log_[DATE].txt";
            this.logSkippedEntriesFileName = this.LogFilePath + "\\logSkippedEntries_[DATE].txt";
            return this.LogFileName;
        }// GetDefaultFile

        public void SetData(LogLevel AppLogLevel, LogLevel EvtLogLevel, int LogRotationInDays)
        {
            // The stored name keeps its [DATE] placeholder, so the file still changes daily.
            SetData(AppLogLevel, EvtLogLevel, LogRotationInDays, this.logFileName);
		}// SetData

		/// <summary>
		/// The name is stored as given, so without [DATE] in it every day's entries go to the same
		/// file.
		/// </summary>
		public void SetData(LogLevel AppLogLevel, LogLevel EvtLogLevel, int LogRotationInDays, string FileName)
		{
			this.applicationLogLevel = AppLogLevel;
			this.eventLogLevel = EvtLogLevel;
			this.logRotationDays = LogRotationInDays;
            this.logFileName = FileName;
		}// SetData
		
		//PUBLIC METHODS

        public void LogIt(Config CurrentDirSyncConfig, string logEntry, LogLevel level)
		{
            LogIt(CurrentDirSyncConfig, logEntry, level, LogType.BOTH);
		}// LogIt

        public void LogIt(Config CurrentDirSyncConfig, string logEntry, LogLevel level, LogType type)
        {
            LogIt(CurrentDirSyncConfig, logEntry, level, type, false);
        }// LogIt

        public void LogIt(Config CurrentDirSyncConfig, string logEntry, LogLevel level, LogType type, bool doNotSendMail)
        {
            LogIt(CurrentDirSyncConfig, logEntry, level, type, doNotSendMail, false);
        }

		/// <summary>
		/// Blank text or level NONE logs nothing. force skips the type and level checks for the
		/// file and the event log, but not the mail rules. Mail goes out only for WARN, ERROR or
		/// FATAL, only when the config's feedback type is BOTH or NEGATIVE, and only when
		/// doNotSendMail is false, whatever type was asked for.
		/// </summary>
		public void LogIt(Config CurrentDirSyncConfig, string logEntry, LogLevel level, LogType type, bool doNotSendMail, bool force)
		{
            if (logEntry.Trim().Length == 0)
            {
                return;
            }
            if (level == LogLevel.NONE)
            {
                return;
            }
            if(((type == LogType.FILELOG || type == LogType.BOTH) && level >= this.ApplicationLogLevel) || force) 
            {
                // Reassigning logEntry means the event log also gets the time and level prefix
                // whenever the file branch ran; otherwise it gets the bare text. The format is
                // yyyyMMdd HHmmss, tab, level name, tab, text.
                logEntry = System.DateTime.Now.ToString("yyyyMMdd HHmmss") + separator + level.ToString() + separator + logEntry;
                WriteToFile(logEntry);
            }
            if (((type == LogType.EVENTLOG || type == LogType.BOTH) && level >= this.EventLogLevel) || force)
			{
                // When no event log is assigned, event output is silently skipped.
                if (this.SystemEventLog != null)
                {
                    this.SystemEventLog.WriteEntry(logEntry, ConvertLogLevel(level));
                }
			}// if
            if (CurrentDirSyncConfig != null)
            {
                if (CurrentDirSyncConfig.EMailFeedback.Type == Config.MailFeedback.FeedbackType.BOTH
                    || CurrentDirSyncConfig.EMailFeedback.Type == Config.MailFeedback.FeedbackType.NEGATIVE)
                {
                    if (level == LogLevel.WARN || level == LogLevel.ERROR || level == LogLevel.FATAL)
                    {
                        if (!doNotSendMail)
                        {
                            global::CalvoTor.Mail.MailTools.SendServiceMail(CurrentDirSyncConfig, "Dravotec DirSync Error Message", logEntry);
                        };// if
                    };// if
                };// if
            };// if
		}// LogIt

        public void LogSkippedEntries(Config CurrentDirSyncConfig, string logEntry)
        {
            // Skipped-entry lines carry only the time and the text, with no level column, and are
            // written regardless of any level setting.
            logEntry = System.DateTime.Now.ToString("yyyyMMdd HHmmss") + separator + logEntry;
            WriteSkippedEntriesToFile(logEntry);
        }// LogSkippedEntries

        /// <summary>
        /// WARN maps to Warning, and ERROR and FATAL map to Error. Every other level, FINETRACE
        /// included through the default branch, maps to Information.
        /// </summary>
        public EventLogEntryType ConvertLogLevel(LogLevel level)
        {
            EventLogEntryType evlType;
            switch (level)
            {
                case LogLevel.NONE:
                    evlType = EventLogEntryType.Information;
                    break;
                case LogLevel.TRACE:
                    evlType = EventLogEntryType.Information;
                    break;
                case LogLevel.DEBUG:
                    evlType = EventLogEntryType.Information;
                    break;
                case LogLevel.INFO:
                    evlType = EventLogEntryType.Information;
                    break;
                case LogLevel.WARN:
                    evlType = EventLogEntryType.Warning;
                    break;
                case LogLevel.ERROR:
                    evlType = EventLogEntryType.Error;
                    break;
                case LogLevel.FATAL:
                    evlType = EventLogEntryType.Error;
                    break;
                default:
                    evlType = EventLogEntryType.Information;
                    break; ;
            }// switch
            return evlType;
        }// ConvertLogLevel

        public string Filter(string content)
        {
            // Evaluated on every call, so the result changes once the local date moves on.
            content = content.Replace("[DATE]", System.DateTime.Now.ToString("yyyyMMdd"));
            return (content);
        }// Filter

        public bool WriteToFile(string LogContent)
        {
            // The sync thread and the file watcher's handlers log at the same time. The file takes
            // one writer at a time, so a second writer would fail and its line would be lost.
            lock (syncRoot)
            {
                if (!Directory.Exists(LogFilePath))
                {
                    Directory.CreateDirectory(LogFilePath);
                }
                // When the dated name differs from the last one written, a closing line goes to
                // the old file and an opening line to the new one before the entry itself. On the
                // first write of the process nothing is marked.
                if (!string.IsNullOrWhiteSpace(Logger.lastWrittenLogFile) && Logger.lastWrittenLogFile != this.LogFileName)
                {
                    DorneVex.FileTools.AppendStringToFile(Logger.lastWrittenLogFile, DateTime.Now.ToString("yyyyMMdd HHmmss") + separator + LogLevel.INFO.ToString() + separator + "LogFile closed.");
                    DorneVex.FileTools.AppendStringToFile(this.LogFileName, DateTime.Now.ToString("yyyyMMdd HHmmss") + separator + LogLevel.INFO.ToString() + separator + "New LogFile opened.");
                };
                Logger.lastWrittenLogFile = this.LogFileName;
                return DorneVex.FileTools.AppendStringToFile(this.LogFileName, LogContent);
            }
        }//LogToFile

        public bool WriteSkippedEntriesToFile(string LogContent)
        {
            // Same rollover scheme as WriteToFile with its own static name, but it runs without
            // taking syncRoot.
            if (!Directory.Exists(LogFilePath))
            {
                Directory.CreateDirectory(LogFilePath);
            }
            if (!string.IsNullOrWhiteSpace(Logger.lastWrittenSkippedEntriesLogFile) && Logger.lastWrittenSkippedEntriesLogFile != this.LogSkippedEntriesFileName)
            {
                DorneVex.FileTools.AppendStringToFile(Logger.lastWrittenSkippedEntriesLogFile, DateTime.Now.ToString("yyyyMMdd HHmmss") + separator + "LogFile closed.");
                DorneVex.FileTools.AppendStringToFile(this.LogSkippedEntriesFileName, DateTime.Now.ToString("yyyyMMdd HHmmss") + separator + "New LogFile opened.");
            };
            Logger.lastWrittenSkippedEntriesLogFile = this.LogSkippedEntriesFileName;
            return DorneVex.FileTools.AppendStringToFile(this.LogSkippedEntriesFileName, LogContent);
        }//LogToFile


    }// Logger
}// namespace CalvoTor
