/*
 * Holds the whole program configuration as one object tree that XmlSerializer reads from an XML
 * file and writes back, with each section a nested class whose Clear method sets its defaults.
 * Read deserializes a file into a temporary Config, and Get then copies that object's section
 * references into this instance; Check only scans the raw text for the file type and version
 * attributes and never deserializes. Sections refer to each other by name strings, such as a sync
 * config naming its interval, credential and mapping. The Find and Get helpers turn those names
 * into array indexes or objects by linear, case-sensitive search. At runtime GetNextSyncEntry
 * walks the sync configs in order, keeps its position in LastSyncConfigIndex, and asks each
 * entry's Interval whether the entry is due.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Text.RegularExpressions;
using System.Net;
using System.Globalization;

using DorneVex;

namespace CalvoTor
{
    /// <summary>
    /// Serves as the XML root type. Members marked XmlIgnore (file name, read time, scan position)
    /// exist only at runtime and are never written to or read from the file. Each section property
    /// becomes a child element and each array becomes a wrapped list of elements.
    /// </summary>
    [Serializable]
    public class Config
    {
        //////////////////////////// MEMBER //////////////////////////////////
        //-------------------------- variables ----------------------------//
        private string filename;
        /// <summary>
        /// Null until Read succeeds. Read resets it first, so a failed read leaves it null even
        /// when an earlier read had set it.
        /// </summary>
        private DateTime? readingTimeStamp;
        /// <summary>
        /// Position of the last sync config that GetNextSyncEntry returned; -1 means the next scan
        /// starts at index 0.
        /// </summary>
        private int lastSyncConfigIndex;
        private CommonInformation information;
        private GenericOptions options;
        private MailFeedback eMailFeedback;
        /// <summary>
        /// Clear resets every section array to an empty array, so a new Config can be searched by
        /// the Find methods without null checks.
        /// </summary>
        private Server[] servers;
        private Credential[] credentials;
        private DirectoryRequest[] directoryRequests;
        /// <summary>
        /// Sync configs are addressed by array position in LastSyncConfigIndex and in the result of
        /// GetLinkedConfigEntries, so reordering this array changes those indexes.
        /// </summary>
        private SyncConfig[] syncConfigs;
        private Mapping[] mappings;
        private ConversionTable[] conversionTables;
        private FilterTable[] filterTables;
        private GroupTable[] groupTables;
        /// <summary>
        /// Intervals are looked up by name from each sync config's IntervalName, through
        /// GetInterval.
        /// </summary>
        private Interval[] intervals;
        private AdditionalOptionSet[] additionalOptions;
        //-------------------------- properties ---------------------------//
        #region Properties
        // DEFAULT PROPERTIES
        // no options available for delimiting text fields -> double quotes should be used 
        [XmlIgnore]
        public static TypeOfDelimiters DefaultDelimiter { get { return TypeOfDelimiters.DOUBLEQUOTES; } }
        // Filename of the configuration file
        [XmlIgnore]
        public string Filename { get { return filename; } set { filename = value; } }
        // timestamp of last read operation on configuration file
        [XmlIgnore]
        public DateTime? ReadingTimeStamp { get { return readingTimeStamp; } set { readingTimeStamp = value; } }
        // runtime last sync config entry 
        [XmlIgnore]
        public int LastSyncConfigIndex { get { return lastSyncConfigIndex; } set { lastSyncConfigIndex = value; } }
        // configuration sections
        public CommonInformation Information { get { return information; } set { information = value; } }
        public GenericOptions Options { get { return options; } set { options = value; } }
        public MailFeedback EMailFeedback { get { return eMailFeedback; } set { eMailFeedback = value; } }
        public Server[] Servers { get { return servers; } set { servers = value; } }
        public Credential[] Credentials { get { return credentials; } set { credentials = value; } }
        public DirectoryRequest[] DirectoryRequests { get { return directoryRequests; } set { directoryRequests = value; } }
        public SyncConfig[] SyncConfigs { get { return syncConfigs; } set { syncConfigs = value; } }
        public Mapping[] Mappings { get { return mappings; } set { mappings = value; } }
        public ConversionTable[] ConversionTables { get { return conversionTables; } set { conversionTables = value; } }
        public FilterTable[] FilterTables { get { return filterTables; } set { filterTables = value; } }
        public GroupTable[] GroupTables { get { return groupTables; } set { groupTables = value; } }
        public Interval[] Intervals { get { return intervals; } set { intervals = value; } }
        public AdditionalOptionSet[] AdditionalOptions { get { return additionalOptions; } set { additionalOptions = value; } }
        #endregion
        //-------------------------- constructor(s) -----------------------//
        #region Constructor
        // empty configuration
        public Config()
        {
            // Clear runs first so every section starts with its own defaults. XmlSerializer also
            // builds each Config through this parameterless constructor when Read deserializes a
            // file.
            Clear();
            EncryptionHelper.BuildAesEncryptor("CalvoTorCredentialPassphrase2026");
        }

        // read configuration file
        public Config(string FileName)
        {
            Clear();
            // Read reports failure only through its return value, which this constructor drops. On
            // a failed read the object keeps what Clear set, including an empty Filename.
            Read(FileName);
        }
        #endregion        

        //-------------------------- methods --------------------------//
        #region Methods
        // Clear configuration
        public void Clear()
        {
            // Filename is cleared too, so calling Read() without an argument after Clear returns
            // false at the blank-name check.
            Filename = "";
            readingTimeStamp = null;
            // -1 makes the next GetNextSyncEntry scan start from the first sync config.
            LastSyncConfigIndex = -1;
            Information = new CommonInformation();
            Options = new GenericOptions();
            EMailFeedback = new MailFeedback();
            // Empty arrays rather than null keep the Length-based loops in the finder methods
            // working on a fresh configuration.
            Servers = new Server[0];
            Credentials = new Credential[0];
            DirectoryRequests = new DirectoryRequest[0];
            SyncConfigs = new SyncConfig[0];
            Mappings = new Mapping[0];
            ConversionTables = new ConversionTable[0];
            FilterTables = new FilterTable[0];
            GroupTables = new GroupTable[0];
            Intervals = new Interval[0];
            AdditionalOptions = new AdditionalOptionSet[0];
        }

        // read configuration from file
        public bool Read()
        {
            // Re-reads whatever file name Filename currently holds. A blank name returns false and
            // only resets ReadingTimeStamp.
            return Read(Filename);
        }

        // read content from file
        public bool Read(string FileName)
        {
            // Cleared before any check, so every false return leaves ReadingTimeStamp null.
            readingTimeStamp = null;

            // A blank name returns false. A null name throws on Trim, because no null check comes
            // first.
            if (FileName.Trim().Length == 0)
                return false;

            // A missing file gives a plain false and is not logged. Only exceptions thrown inside
            // the try block below reach the log.
            if (!File.Exists(FileName))
                return false;

            // Deserialization goes into a separate Config, not into this one, so a file that fails
            // part way through leaves the current sections unchanged.
            XmlSerializer xmlSer = new XmlSerializer(typeof(Config));
            XmlTextReader xmlTextReader = new XmlTextReader(FileName);
            try
            {
                // An error in the XML or a root element the serializer does not expect surfaces as
                // an exception from Deserialize, which the catch below handles.
                Config cfg = (Config)xmlSer.Deserialize(xmlTextReader);
                // The file name is set on the temporary object because Get copies Filename from it
                // along with the sections.
                cfg.Filename = FileName;
                xmlTextReader.Close();

                // Get takes the section references from cfg but leaves LastSyncConfigIndex alone,
                // so the scan position survives a reload. If the new file has fewer sync configs,
                // the next GetNextSyncEntry finds nothing past the old position and resets to -1.
                Get(cfg);
                // Set only after Get has run, so it marks the moment this instance took the file's
                // content.
                readingTimeStamp = DateTime.Now;

                return true;
            }
            catch (Exception e)
            {
                // Any exception caught here, such as malformed XML, is logged with its full text
                // inside braces. The method then returns false instead of throwing.
                CalvoTor.DirSyncLogger.LogIt(null, "Error while reading configuration file: " + System.Environment.NewLine +
                                          "{" + System.Environment.NewLine +
                                          e.ToString() + System.Environment.NewLine + 
                                          "}", Logger.LogLevel.ERROR, Logger.LogType.BOTH);
                xmlSer = null;
                // The reader is closed here as well, because the Close call on the success path is
                // skipped when Deserialize throws.
                xmlTextReader.Close();
                xmlTextReader = null;
                return false;
            }
        }

        // copy all configuration properties 
        public void Get(Config config)
        {
            // Assigns references, not copies. The arrays and section objects become shared with
            // config, so later edits through either object show in both.
            filename = config.Filename;
            information = config.Information;
            options = config.Options;
            eMailFeedback = config.EMailFeedback;
            servers = config.Servers;
            credentials = config.Credentials;
            directoryRequests = config.DirectoryRequests;
            syncConfigs = config.SyncConfigs;
            mappings = config.Mappings;
            conversionTables = config.ConversionTables;
            filterTables = config.FilterTables;
            groupTables = config.GroupTables;
            intervals = config.Intervals;
            additionalOptions = config.AdditionalOptions;
        }

        // do basic checks if the XML file type, version and content is correct 
        public XMLFileCheckResult Check(string Filename)
        {
            // The result starts as NoResult with Version 0. Each failed check sets a status and
            // returns at once, so only the first problem found is reported, and Version stays 0
            // unless the result is OK.
            XMLFileCheckResult cResult = new XMLFileCheckResult();

            if (string.IsNullOrEmpty(Filename))
            {
                cResult.SetMessage(XMLFileCheckResult.CheckResult.MissingFileName);
                return cResult;
            }

            // Unlike Read, a null or empty name is reported as MissingFileName rather than
            // throwing. A name made only of spaces passes that test and ends as FileNotFound here.
            if (!System.IO.File.Exists(Filename))
            {
                cResult.SetMessage(XMLFileCheckResult.CheckResult.FileNotFound);
                return cResult;
            }

            // Reads the whole file as text in the encoding that FileTools detects, without parsing
            // XML, so the checks below are plain substring searches.
            StreamReader streamReader = new StreamReader(Filename, FileTools.GetEncoding(FileTools.DetermineFileEncoding(Filename)));
            string fileContent = streamReader.ReadToEnd();
            streamReader.Close();
            streamReader.Dispose();

            if (fileContent == null)
            {
                cResult.SetMessage(XMLFileCheckResult.CheckResult.NoContent);
                return cResult;
            }

            // The type test is an exact, case-sensitive substring match anywhere in the text,
            // including the double quotes. The attribute written with single quotes, or with
            // spaces around the equals sign, does not match.
            if (fileContent.IndexOf("ConfigFileType=\"CalvoTor\"") < 0)
            {
                cResult.SetMessage(XMLFileCheckResult.CheckResult.WrongFileType);
                return cResult;
            }

            // Only the first occurrence of ConfigFileVersion= counts, wherever it stands in the
            // file.
            int iStartVersion = fileContent.IndexOf("ConfigFileVersion=");
            if (iStartVersion < 0)
            {
                cResult.SetMessage(XMLFileCheckResult.CheckResult.NoVersion);
                return cResult;
            }

            // 19 is the length of the attribute name, the equals sign and the opening double quote
            // together. The search for the closing quote therefore starts at the first character
            // of the value.
            int iEndVersion = fileContent.IndexOf("\"", iStartVersion + 19);
            // For ConfigFileVersion="2.5" this cuts out the text 2.5. If no closing quote follows,
            // the version counts as empty.
            string sFileVersion = iEndVersion < 0 ? "" : fileContent.Substring(iStartVersion + 19, iEndVersion - iStartVersion - 19);
            if (string.IsNullOrEmpty(sFileVersion))
            {
                cResult.SetMessage(XMLFileCheckResult.CheckResult.EmptyVersion);
                return cResult;
            }

            // The en-US culture makes the dot the decimal separator whatever the machine locale
            // is, so "2.5" always reads as 2.5. Text that is not a number counts as no version.
            decimal version;
            // NumberStyles.Number also allows surrounding spaces and a leading sign, so " 2.5 "
            // reads as 2.5.
            if (!decimal.TryParse(sFileVersion, NumberStyles.Number, new CultureInfo("en-US"), out version))
            {
                cResult.SetMessage(XMLFileCheckResult.CheckResult.NoVersion);
                return cResult;
            }
            // The parsed version is stored only on the OK path. This method accepts any numeric
            // version and does not compare it against a supported one.
            cResult.Version = version;
            cResult.SetMessage(XMLFileCheckResult.CheckResult.OK);
            return cResult;
        }

        // assign configuration 
        public Config Set()
        {
            // The new Config runs its own constructor and Clear. The copy therefore starts with
            // ReadingTimeStamp null and LastSyncConfigIndex -1, and does not carry this instance's
            // runtime state.
            Config cfg = new Config();

            // As in Get, these lines share references: the returned object and this one point at
            // the same arrays and section objects.
            cfg.filename = Filename;
            cfg.information = Information;
            cfg.options = Options;
            cfg.eMailFeedback = EMailFeedback;
            cfg.servers = Servers;
            cfg.credentials = Credentials;
            cfg.directoryRequests = DirectoryRequests;
            cfg.syncConfigs = SyncConfigs;
            cfg.mappings = Mappings;
            cfg.conversionTables = ConversionTables;
            cfg.filterTables = FilterTables;
            cfg.groupTables = GroupTables;
            cfg.intervals = Intervals;
            cfg.additionalOptions = AdditionalOptions;

            return cfg;
        }

    //----- helper metods for the SyncConfiguration section

        // returns index of next sync config that is expired
        public int GetNextSyncEntry()
        {
            // Scans forward from the entry after the last one returned and does not wrap. Entries
            // at or before that position wait until a scan reaches the end and resets. For
            // example, with four configs and lastSyncConfigIndex 1, only indexes 2 and 3 are
            // checked; if neither is due the call returns -1, and the next call starts again at 0.
            for (int i = lastSyncConfigIndex + 1; i < SyncConfigs.Length; i++)
            {
                // Inactive entries, and entries whose interval name matches no Interval, are
                // skipped and never returned.
                if (SyncConfigs[i].Active)
                {
                    Interval curInter = GetInterval(SyncConfigs[i].IntervalName);

                    if (curInter != null)
                    {
                        // check the content
                        if (curInter.IsExpired(SyncConfigs[i].LastActionTimeStamp))
                        {
                            // The field is updated before returning so the next call resumes after
                            // this entry. LastActionTimeStamp is not changed here, so the entry
                            // stays due until its run is recorded elsewhere.
                            lastSyncConfigIndex = i;
                            return LastSyncConfigIndex;
                        }
                    }
                }
            }
            // Reaching the end resets the position, so a later call scans the whole list again
            // from index 0.
            lastSyncConfigIndex = -1;
            return LastSyncConfigIndex;
        }

        // return interval by name
        public Interval GetInterval(string IntervalName)
        {
            // Matching is exact and case-sensitive, and the first match wins if names repeat. A
            // blank name returns null and a null name throws on Trim. Active is not checked, so an
            // inactive Interval is still returned.
            Interval retInterval = null;

            if (IntervalName.Trim().Length > 0)
            {
                for (int i = 0; i < Intervals.Length; i++)
                {
                    if (Intervals[i].Name == IntervalName)
                    {
                        retInterval = Intervals[i];
                        break;
                    }
                }
            }
            return retInterval;
        }

        // returns comma separated string of all DirSyncConfigs that can be joined according
        // to their settings (identical customer numbers, credentials, files, intervals, types and separators)
        public string GetLinkedConfigEntries(string DirSyncConfigName)
        {
            // Defaults to leaving the named entry itself out of the list.
            return GetLinkedConfigEntries(DirSyncConfigName, false);
        }
        public string GetLinkedConfigEntries(string DirSyncConfigName, bool AllLinkedEntries)
        {
            // Counts matching entries, including the named one itself when AllLinkedEntries is
            // true.
            int l = 0;
            string linkedConfigs = "";
            // An unknown name yields index -1, and the method then returns an empty string.
            int dirSyncConfigIndex = FindDirSyncConfig(DirSyncConfigName);
            if (dirSyncConfigIndex >= 0)
            {
                for (int i = 0; i < SyncConfigs.Length; i++)
                {
                    // With AllLinkedEntries the entry is also compared with itself, which always
                    // matches, so its own index appears in the list.
                    if (i != dirSyncConfigIndex || AllLinkedEntries)
                    {
                        // All six settings must be equal, using exact string comparison. Separator
                        // is compared through its filtering getter on both sides.
                        if (SyncConfigs[dirSyncConfigIndex].CustomerNumber == SyncConfigs[i].CustomerNumber &&
                            SyncConfigs[dirSyncConfigIndex].CredentialName == SyncConfigs[i].CredentialName &&
                            SyncConfigs[dirSyncConfigIndex].WriteToFileName == SyncConfigs[i].WriteToFileName &&
                            SyncConfigs[dirSyncConfigIndex].IntervalName == SyncConfigs[i].IntervalName &&
                            SyncConfigs[dirSyncConfigIndex].SyncType == SyncConfigs[i].SyncType &&
                            SyncConfigs[dirSyncConfigIndex].Separator == SyncConfigs[i].Separator)
                        {
                            // A comma goes before every index except the first.
                            if (!string.IsNullOrWhiteSpace(linkedConfigs))
                                linkedConfigs += ",";
                            // The result lists array indexes, not names. If entries 0, 2 and 5
                            // share all six settings and entry 2 is named, the result is 0,5 in
                            // the default mode and 0,2,5 with AllLinkedEntries.
                            linkedConfigs += i.ToString("#0").Trim();
                            l++;
                        }
                    }
                }
            }
            // With AllLinkedEntries, a count of 1 means only the named entry matched itself. An
            // empty string is returned so that an entry with no partners gives the same result as
            // in the other mode.
            if ((l == 1) && AllLinkedEntries)
                return "";
            else
                return linkedConfigs;
        }

        // is the interval of the given config expired
        public bool IsExpired(SyncConfig ConfigToCheck)
        {
            // get the interval config
            Interval curInter = GetInterval(ConfigToCheck.IntervalName);

            // An interval name that matches nothing counts as not expired, so such a config is
            // never reported as due.
            if (curInter != null)
            {
                return curInter.IsExpired(ConfigToCheck.LastActionTimeStamp);
            }
            else
                return false;
        }

        // returns a proxy configured as indicated, or null
        public WebProxy GetProxy(string ProxyName)
        {
            // Each missing piece returns null rather than throwing: a blank name, no credential of
            // that name, or no server address.
            WebProxy proxyObj = null;
            // no proxy name given
            if (string.IsNullOrWhiteSpace(ProxyName))
                return proxyObj;

            // find & return proxy
            int credIndex = FindCredential(ProxyName);
            // Proxies are looked up among the Credentials entries by name, so a proxy is
            // configured as an ordinary credential entry.
            if (credIndex < 0)
                return proxyObj;

            // proxy available, try to read witch settings
            Credential currentProxy = Credentials[credIndex];
            // proxy server address
            if (string.IsNullOrWhiteSpace(currentProxy.ServerAddress))
                return proxyObj;

            // For example, ServerAddress " host " with Port 8080 gives host:8080. A Port of 0 or
            // below leaves the address without a port.
            string proxyServer = currentProxy.ServerAddress.Trim();
            if (currentProxy.Port > 0)
                proxyServer += ":" + currentProxy.Port.ToString().Trim();

            // Text that cannot be made into a URI makes this constructor throw, and GetProxy does
            // not catch it.
            proxyObj = new WebProxy(proxyServer);
            // proxy credentials
            if (!string.IsNullOrWhiteSpace(currentProxy.UserId))
            {
                // The Password attribute is not used as it stands but passed through
                // EncryptionHelper.DecryptString before it reaches NetworkCredential.
                proxyObj.Credentials = new NetworkCredential(currentProxy.UserId, EncryptionHelper.DecryptString(currentProxy.Password));
            }
            // UseDefaultCredentials applies only without a user id, so that it does not replace
            // the explicit credentials.
            else if (currentProxy.UseDefaultCredentials)
                proxyObj.UseDefaultCredentials = true;
            return proxyObj;
        }

    //----- finder metods for the configuration items

        // find a named mapping, give back array index or -1
        public int FindMapping(string MappingName)
        {
            // Linear search with exact, case-sensitive comparison; the first entry wins when names
            // repeat. A blank name returns -1 and a null name throws on Trim. The other finders
            // below follow the same rules over their own arrays.
            int retCfgIndex = -1;

            if (MappingName.Trim().Length > 0)
            {
                for (int i = 0; i < Mappings.Length; i++)
                {
                    if (Mappings[i].Name == MappingName)
                    {
                        retCfgIndex = i;
                        break;
                    }
                }
            }

            return retCfgIndex;
        }

        // find a named field mapping of a given mapping, give back 
        // array index or -1
        public int FindFieldMapping(int MappingId, string FieldMappingName)
        {
            int fmId = -1;

            // Unlike the other finders, this one accepts a null or blank name and an out-of-range
            // MappingId and returns -1 for both. It can therefore take the result of FindMapping
            // directly, even when that result is -1.
            if ((!string.IsNullOrWhiteSpace(FieldMappingName)) && 
                ((MappingId >= 0) && (Mappings.Length > MappingId)))
            {
                for (int i = 0; i < Mappings[MappingId].FieldMappings.Length; i++)
                {
                    if (Mappings[MappingId].FieldMappings[i].Name == FieldMappingName)
                    {
                        fmId = i;
                        break;
                    }
                }
            }

            return fmId;
        }

        // find a named credential, give back array index or -1
        public int FindCredential(string CredentialName)
        {
            // Credentials and proxies share this one list, so a proxy and a credential with the
            // same name both resolve to the first entry of that name.
            int retCfgIndex = -1;

            if (CredentialName.Trim().Length > 0)
            {
                for (int i = 0; i < Credentials.Length; i++)
                {
                    if (Credentials[i].Name == CredentialName)
                    {
                        retCfgIndex = i;
                        break;
                    }
                }
            }

            return retCfgIndex;
        }

        // find a named server, give back array index or -1
        public int FindServer(string ServerName)
        {
            // Index into Servers, or -1; the name comparison is exact, so trailing spaces in a
            // stored name prevent a match.
            int retCfgIndex = -1;

            if (ServerName.Trim().Length > 0)
            {
                for (int i = 0; i < Servers.Length; i++)
                {
                    if (Servers[i].Name == ServerName)
                    {
                        retCfgIndex = i;
                        break;
                    }
                }
            }

            return retCfgIndex;
        }

        // find a named directory request, give back array index or -1
        public int FindDirectoryRequest(string DirectoryRequestName)
        {
            int retCfgIndex = -1;

            if (DirectoryRequestName.Trim().Length > 0)
            {
                for (int i = 0; i < DirectoryRequests.Length; i++)
                {
                    if (DirectoryRequests[i].Name == DirectoryRequestName)
                    {
                        retCfgIndex = i;
                        break;
                    }
                }
            }

            return retCfgIndex;
        }

        // find a named conversion table, give back array index or -1
        public int FindConversionTable(string ConversionTableName)
        {
            int retCfgIndex = -1;

            if (ConversionTableName.Trim().Length > 0)
            {
                for (int i = 0; i < ConversionTables.Length; i++)
                {
                    if (ConversionTables[i].Name == ConversionTableName)
                    {
                        retCfgIndex = i;
                        break;
                    }
                }
            }

            return retCfgIndex;
        }

        // find a named filter table, give back array index or -1
        public int FindFilterTable(string FilterTableName)
        {
            int retCfgIndex = -1;

            if (FilterTableName.Trim().Length > 0)
            {
                for (int i = 0; i < FilterTables.Length; i++)
                {
                    if (FilterTables[i].Name == FilterTableName)
                    {
                        retCfgIndex = i;
                        break;
                    }
                }
            }

            return retCfgIndex;
        }

        // find a named group table, give back array index or -1
        public int FindGroupTable(string GroupTableName)
        {
            int retCfgIndex = -1;

            if (GroupTableName.Trim().Length > 0)
            {
                for (int i = 0; i < GroupTables.Length; i++)
                {
                    if (GroupTables[i].Name == GroupTableName)
                    {
                        retCfgIndex = i;
                        break;
                    }
                }
            }

            return retCfgIndex;
        }
        // find a named DirSyncConfig, give back array index or -1
        public int FindDirSyncConfig(string DirSyncConfigName)
        {
            // The index returned here is what GetLinkedConfigEntries starts from, since sync
            // configs are addressed by array position elsewhere in this class.
            int retCfgIndex = -1;

            if (DirSyncConfigName.Trim().Length > 0)
            {
                for (int i = 0; i < SyncConfigs.Length; i++)
                {
                    if (SyncConfigs[i].Name == DirSyncConfigName)
                    {
                        retCfgIndex = i;
                        break;
                    }
                }
            }

            return retCfgIndex;
        }

        // find a named additional option set, give back array index or -1
        public int FindAdditionalOptionSet(string AdditionalOptionSetName)
        {
            int retCfgIndex = -1;

            if (AdditionalOptionSetName.Trim().Length > 0)
            {
                for (int i = 0; i < AdditionalOptions.Length; i++)
                {
                    if (AdditionalOptions[i].Name == AdditionalOptionSetName)
                    {
                        retCfgIndex = i;
                        break;
                    }
                }
            }

            return retCfgIndex;
        }
        #endregion

        //-------------------------- enumerators ------------------------//
        #region Enumerators
        public enum PermissionStatus
        {
            /// <summary>
            /// Shared by filter tables, filters, group tables and groups. XmlSerializer writes enum
            /// values by name, so renaming a member stops existing files from reading, while the
            /// numbers never appear in the XML.
            /// </summary>
            ALLOW = 0,
            DENY = 1
        }

        public enum TypeOfDelimiters
        {
            /// <summary>
            /// The class-level DefaultDelimiter returns DOUBLEQUOTES, while a cleared FieldMapping
            /// holds DEFAULT.
            /// </summary>
            DEFAULT = 0,
            NODELIMITER = 1,
            SINGLEQUOTES = 2,
            DOUBLEQUOTES = 3,
            CURLYBRACKETS = 4,
            SQUAREBRACKETS = 5,
            ANGLEBRACKETS = 6
        }
        #endregion

        //-------------------------- subclasses ------------------------//
        //////////////////////////// Classes //////////////////////////////////
        #region Classes
        // Common Information
        public class CommonInformation
        {
            #region Members
            private string customerName;
            private string customerNumber;
            #endregion

            #region Properties
            /// <summary>
            /// Information's attributes. This CustomerNumber is separate from the per-entry
            /// SyncConfig.CustomerNumber that GetLinkedConfigEntries compares.
            /// </summary>
            [XmlAttribute]
            public string CustomerName { get { return customerName; } set { customerName = value; } }
            [XmlAttribute]
            public string CustomerNumber { get { return customerNumber; } set { customerNumber = value; } }
            #endregion

            #region Constructor
            public CommonInformation()
            {
                Clear();
            }
            #endregion

            public void Clear()
            {
                CustomerName = "";
                CustomerNumber = "";
            }
        }

        // GenericOptions
        public class GenericOptions
        {
            /// <summary>
            /// The values skip 1 and 4, but only names are stored in the XML, so the gaps matter
            /// only to code that compares or casts the numbers.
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

            #region Members
            private bool useApplicationDataPath;
            private string customDataPath;
            private int logRotationDays;
            private int fileArchivingDays;
            private LogLevel applicationLogLevel;
            private LogLevel eventLogLevel;
            private bool advancedTraceLogs;
            /// <summary>
            /// ConfigFileType and ConfigFileVersion are the attributes that Check looks for as raw
            /// text in the file. Deserialization itself does not validate them.
            /// </summary>
            private string configFileType;
            private decimal configFileVersion;
            #endregion

            #region Properties
            [XmlAttribute]
            public bool UseApplicationDataPath { get { return useApplicationDataPath; } set { useApplicationDataPath = value; } }
            [XmlAttribute]
            public string CustomDataPath { get { return customDataPath; } set { customDataPath = value; } }
            [XmlAttribute]
            public int LogRotationDays { get { return logRotationDays; } set { logRotationDays = value; } }
            [XmlAttribute]
            public int FileArchivingDays { get { return fileArchivingDays; } set { fileArchivingDays = value; } }
            [XmlAttribute]
            public LogLevel ApplicationLogLevel { get { return applicationLogLevel; } set { applicationLogLevel = value; } }
            [XmlAttribute]
            public LogLevel EventLogLevel { get { return eventLogLevel; } set { eventLogLevel = value; } }
            [XmlAttribute]
            public bool AdvancedTraceLogs { get { return advancedTraceLogs; } set { advancedTraceLogs = value; } }
            [XmlAttribute]
            public string ConfigFileType { get { return configFileType; } set { configFileType = value; } }
            [XmlAttribute]
            public decimal ConfigFileVersion { get { return configFileVersion; } set { configFileVersion = value; } }
            #endregion

            #region Constructor
            public GenericOptions()
            {
                Clear();
            }
            #endregion

            public void Clear()
            {
                // A cleared options set uses the application data path, logs at level NONE, and
                // has no file type and a version of 0.
                UseApplicationDataPath = true;
                CustomDataPath = "";
                LogRotationDays = 0;
                FileArchivingDays = 0;
                ApplicationLogLevel = LogLevel.NONE;
                EventLogLevel = LogLevel.NONE;
                AdvancedTraceLogs = false;
                ConfigFileType = "";
                ConfigFileVersion = 0.0M;
            }
        }

        // MailFeedback
        public class MailFeedback
        {
            #region Enumerator
            public enum FeedbackType
            {
                OFF = 0,
                POSITIVE = 1,
                NEGATIVE = 2,
                BOTH = 3,
                DRAVOTEC = 4
            }
            #endregion
            #region Members
            private string toAddress;
            private string fromAddress;
            private FeedbackType type;
            private string credentialName;
            #endregion

            #region Properties
            [XmlAttribute]
            public string ToAddress { get { return toAddress; } set { toAddress = value; } }
            [XmlAttribute]
            public string FromAddress { get { return fromAddress; } set { fromAddress = value; } }
            [XmlAttribute]
            public FeedbackType Type { get { return type; } set { type = value; } }
            [XmlAttribute]
            public string CredentialName { get { return credentialName; } set { credentialName = value; } }
            #endregion
            #region Constructor
            public MailFeedback()
            {
                Clear();
            }
            #endregion
            public void Clear()
            {
                ToAddress = "";
                FromAddress = "";
                Type = FeedbackType.OFF;
                CredentialName = "";
            }
        }

        // Credential
        public class Credential
        {
            public enum CompressionType
            {
                OFF = 0,
                GZIP = 1
            }
            public enum HTTPVersionNumber
            {
                HTTP10 = 0,
                HTTP11 = 1
            }

            #region Members
            private string name;
            private string description;
            private string userId;
            /// <summary>
            /// Kept exactly as stored in the file. GetProxy passes it through DecryptString only
            /// when it builds a proxy.
            /// </summary>
            private string password;
            private string serverAddress;
            private int port;
            private bool enableSSL;
            private CompressionType compression;
            private bool useDefaultCredentials;
            private string proxyCredentialName;
            private int retries;
            private HTTPVersionNumber usedHttpVersion;
            private string additionalOptionName;
            private string sslCertSha1Fingerprint;
            #endregion

            #region Properties
            [XmlAttribute]
            public string Name { get { return name; } set { name = value; } }
            [XmlAttribute]
            public string Description { get { return description; } set { description = value; } }
            [XmlAttribute]
            public string UserId { get { return userId; } set { userId = value; } }
            [XmlAttribute]
            public string Password { get { return password; } set { password = value; } }
            [XmlAttribute]
            public string ServerAddress { get { return serverAddress; } set { serverAddress = value; } }
            /// <summary>
            /// Port 0, the cleared value, means GetProxy adds no port to the proxy address.
            /// </summary>
            [XmlAttribute]
            public int Port { get { return port; } set { port = value; } }
            [XmlAttribute]
            public bool EnableSSL { get { return enableSSL; } set { enableSSL = value; } }
            [XmlAttribute]
            public CompressionType Compression { get { return compression; } set { compression = value; } }
            [XmlAttribute]
            public bool UseDefaultCredentials { get { return useDefaultCredentials; } set { useDefaultCredentials = value; } }
            [XmlAttribute]
            public string ProxyCredentialName { get { return proxyCredentialName; } set { proxyCredentialName = value; } }
            [XmlAttribute]
            public int Retries { get { return retries; } set { retries = value; } }
            /// <summary>
            /// Stored under the attribute name HTTPVersion, so the property can be renamed without
            /// touching files, but the XML name cannot change.
            /// </summary>
            [XmlAttribute("HTTPVersion")]
            public HTTPVersionNumber UsedHttpVersion { get { return usedHttpVersion; } set { usedHttpVersion = value; } }
            [XmlAttribute]
            public string AdditionalOptionName { get { return additionalOptionName; } set { additionalOptionName = value; } }
            [XmlAttribute]
            public string SslCertSha1Fingerprint
            {
                get { return sslCertSha1Fingerprint; }
                // Colons are stripped on every assignment, including during deserialization, so
                // AB:CD:EF is kept as ABCDEF. A null value throws here.
                set { sslCertSha1Fingerprint = value.Replace(":", string.Empty); }
            }
            #endregion

            #region Constructor
            public Credential()
            {
                Clear();
            }
            #endregion

            public void Clear()
            {
                Name = "";
                Description = "";
                UserId = "";
                Password = "";
                ServerAddress = "";
                Port = 0;
                EnableSSL = false;
                Compression = CompressionType.OFF;
                UseDefaultCredentials = false;
                ProxyCredentialName = "";
                Retries = 0;
                // HTTP11 is the default version for a cleared credential. Clear assigns through
                // the properties, so each value passes any setter logic.
                UsedHttpVersion = HTTPVersionNumber.HTTP11;
                AdditionalOptionName = "";
            }
        }

        // Server
        public class Server
        {
            /// <summary>
            /// ENCRYPTION and SECURESOCKETSLAYER share the value 2, so reading either name gives
            /// the same value and code cannot tell which one the file used. DEFAULT is -1, distinct
            /// from NONE at 0.
            /// </summary>
            public enum AuthenticationType
            {
                DEFAULT = -1,
                NONE = 0,
                SECURE = 1,
                ENCRYPTION = 2,
                SECURESOCKETSLAYER = 2,
                READONLYSERVER = 4,
                ANONYMOUS = 16,
                FASTBIND = 32,
                SIGNING = 64,
                SEALING = 128,
                DELEGATION = 256,
                SERVERBIND = 512
            }

            #region Members
            private string name;
            private string description;
            private string serverAddress;
            private int port;
            private int pageSize;
            private string credentialName;
            private AuthenticationType authType;
            #endregion

            #region Properties
            [XmlAttribute]
            public string Name { get { return name; } set { name = value; } }
            [XmlAttribute]
            public string Description { get { return description; } set { description = value; } }
            [XmlAttribute]
            public string ServerAddress { get { return serverAddress; } set { serverAddress = value; } }
            [XmlAttribute]
            public int Port { get { return port; } set { port = value; } }
            [XmlAttribute]
            public int PageSize { get { return pageSize; } set { pageSize = value; } }
            [XmlAttribute]
            public string CredentialName { get { return credentialName; } set { credentialName = value; } }
            [XmlAttribute]
            public AuthenticationType AuthType { get { return authType; } set { authType = value; } }
            #endregion

            #region Constructor
            public Server()
            {
                Clear();
            }
            #endregion

            public void Clear()
            {
                Name = "";
                Description = "";
                ServerAddress = "";
                Port = 0;
                PageSize = 0;
                CredentialName = "";
                // A cleared server uses DEFAULT (-1) rather than NONE.
                AuthType = AuthenticationType.DEFAULT;
            }
        }

        // Directory Request
        public class DirectoryRequest
        {
            /// <summary>
            /// As a Flags enum, the checks combine bitwise. XmlSerializer writes a combination as
            /// member names separated by spaces, for example EXCHMAILENABLED ACCOUNTDISABLED for
            /// 0x0005.
            /// </summary>
            [Flags]
            public enum ADUserAccountChecks
            {
                NOCHECKS = 0x0000,
                EXCHMAILENABLED = 0x0001,
                EXCHUSERDISABLED = 0x0002,
                ACCOUNTDISABLED = 0x0004,
                ACCOUNTLOCKED = 0x0008,
                USERMAILBOX = 0x0010
            }

            public enum PathType
            {
                LDAP = 0,
                GC = 1
            }

            #region Members
            private string name;
            private string description;
            private PathType path;
            private string searchFilter;
            private string trailingFilterName;
            private string groupFilterName;
            private bool sendDigestToGroupManager;
            private string alternativeManagedByDataSourceFieldName;
            private ADUserAccountChecks userAccountChecks;
            #endregion

            #region Properties
            [XmlAttribute]
            public string Name { get { return name; } set { name = value; } }
            [XmlAttribute]
            public string Description { get { return description; } set { description = value; } }
            [XmlAttribute]
            public PathType Path { get { return path; } set { path = value; } }
            [XmlAttribute]
            public string SearchFilter { get { return searchFilter; } set { searchFilter = value; } }
            [XmlAttribute]
            public string TrailingFilterName { get { return trailingFilterName; } set { trailingFilterName = value; } }
            [XmlAttribute]
            public string GroupFilterName { get { return groupFilterName; } set { groupFilterName = value; } }
            [XmlAttribute]
            public bool SendDigestToGroupManager { get { return sendDigestToGroupManager; } set { sendDigestToGroupManager = value; } }
            [XmlAttribute]
            public string AlternativeManagedByDataSourceFieldName { get { return alternativeManagedByDataSourceFieldName; } set { alternativeManagedByDataSourceFieldName = value; } }
            [XmlAttribute]
            public ADUserAccountChecks UserAccountChecks { get { return userAccountChecks; } set { userAccountChecks = value; } }
            #endregion

            #region Constructor
            public DirectoryRequest()
            {
                Clear();
            }
            #endregion
            public void Clear()
            {
                Name = "";
                Description = "";
                Path = PathType.LDAP;
                SearchFilter = "";
                TrailingFilterName = "";
                GroupFilterName = "";
                SendDigestToGroupManager = false;
                AlternativeManagedByDataSourceFieldName = "";
                // NOCHECKS is the zero value, with no flag set.
                UserAccountChecks = ADUserAccountChecks.NOCHECKS;
            }
        }

        // SyncConfig
        public class SyncConfig
        {
            #region Enumerator
            public enum DirSyncType
            {
                UNDEFINED = 0,
                MANAGEDMAIL = 1,
                MAIL2FAX = 2,
                FAXINBOUND = 3,
                MAIL2SMS = 4,
                USERMAILREF = 5
            }
            #endregion

            #region Members
            //LastActionTimeStamp is a runtime variable
            private DateTime? lastActionTimeStamp;
            private string name;
            private string description;
            private bool active;
            private DirSyncType syncType;
            private string customerNumber;
            private string credentialName;
            private string serverName;
            private string directoryRequestName;
            private string mappingName;
            private string writeToFileName;
            private string includeFileName;
            private string intervalName;
            private string eofMarker;
            private bool collectStatisticalInformation;
            private bool disableDigestMapping;
            private string separator;
            private FaxInboundOptions faxInboundSettings;
            #endregion

            #region Properties
            /// <summary>
            /// Null means the entry has not run since it was loaded, which sends Interval.IsExpired
            /// into its first-run rules.
            /// </summary>
            [XmlIgnore]
            public DateTime? LastActionTimeStamp { get { return lastActionTimeStamp; } set { lastActionTimeStamp = value; } }
            [XmlAttribute]
            public string Name { get { return name; } set { name = value; } }
            [XmlAttribute]
            public string Description { get { return description; } set { description = value; } }
            [XmlAttribute]
            public bool Active { get { return active; } set { active = value; } }
            [XmlAttribute]
            public DirSyncType SyncType { get { return syncType; } set { syncType = value; } }
            [XmlAttribute]
            public string CustomerNumber { get { return customerNumber; } set { customerNumber = value; } }
            [XmlAttribute]
            public string CredentialName { get { return credentialName; } set { credentialName = value; } }
            [XmlAttribute]
            public string ServerName { get { return serverName; } set { serverName = value; } }
            [XmlAttribute]
            public string DirectoryRequestName { get { return directoryRequestName; } set { directoryRequestName = value; } }
            [XmlAttribute]
            public string MappingName { get { return mappingName; } set { mappingName = value; } }
            [XmlAttribute]
            public string WriteToFileName { get { return writeToFileName; } set { writeToFileName = value; } }
            [XmlAttribute]
            public string IncludeFileName { get { return includeFileName; } set { includeFileName = value; } }
            [XmlAttribute]
            public string IntervalName { get { return intervalName; } set { intervalName = value; } }
            [XmlAttribute]
            public string EOFMarker { get { return eofMarker; } set { eofMarker = value; } }
            [XmlAttribute]
            public bool CollectStatisticalInformation { get { return collectStatisticalInformation; } set { collectStatisticalInformation = value; } }
            [XmlAttribute]
            public bool DisableDigestMapping { get { return disableDigestMapping; } set { disableDigestMapping = value; } }
            /// <summary>
            /// The getter filters the stored text through CommonFunctions.SpecialCharacterFilter on
            /// every read, and XmlSerializer reads through it too. A saved file therefore holds the
            /// filtered form while the field keeps the raw value.
            /// </summary>
            [XmlAttribute]
            public string Separator { get { return CommonFunctions.SpecialCharacterFilter(separator); } set { separator = value; } }
            /// <summary>
            /// Has no XmlAttribute, so the fax options become a child element. When the value is
            /// null, as after Clear, XmlSerializer writes no element for it.
            /// </summary>
            public FaxInboundOptions FaxInboundSettings { get { return faxInboundSettings; } set { faxInboundSettings = value; } }
            #endregion

            #region Constructor
            public SyncConfig()
            {
                Clear();
            }

            #endregion
            public void Clear()
            {
                Name = "";
                Description = "";
                // A cleared entry is inactive, so GetNextSyncEntry skips it until Active is set.
                Active = false;
                SyncType = DirSyncType.UNDEFINED;
                CustomerNumber = "";
                CredentialName = "";
                ServerName = "";
                DirectoryRequestName = "";
                MappingName = "";
                WriteToFileName = "";
                IncludeFileName = "";
                IntervalName = "";
                EOFMarker = "";
                CollectStatisticalInformation = false;
                DisableDigestMapping = false;
                Separator = "";
                FaxInboundSettings = null;
            }
        }

        // Mapping
        public class Mapping
        {
            #region Members
            private string name;
            /// <summary>
            /// Reuses the sync type enum, so a mapping and a sync config use the same value names.
            /// </summary>
            private SyncConfig.DirSyncType syncType;
            private string description;
            private FieldMapping[] fieldMappings;
            #endregion

            #region Properties
            [XmlAttribute]
            public string Name { get { return name; } set { name = value; } }
            [XmlAttribute]
            public SyncConfig.DirSyncType SyncType { get { return syncType; } set { syncType = value; } }
            [XmlAttribute]
            public string Description { get { return description; } set { description = value; } }
            /// <summary>
            /// Not an attribute: the field mappings are written as a nested list of elements, in
            /// array order.
            /// </summary>
            public FieldMapping[] FieldMappings { get { return fieldMappings; } set { fieldMappings = value; } }
            #endregion

            #region Constructor
            public Mapping()
            {
                Clear();
            }
            #endregion
            public void Clear()
            {
                Name = "";
                SyncType = SyncConfig.DirSyncType.UNDEFINED;
                Description = "";
                FieldMappings = new FieldMapping[0];
            }
        }

        // FieldMapping
        public class FieldMapping
        {
            #region Enumerators
            public enum FieldContentType
            {
                UNDEFINED = 0,
                FIELDCONTENT = 1,
                FIELDCONTENT_SMTP = 2,
                FIELDBUILDER = 3,
                FIELDCONTENT_SMTP_LC = 4,
                FIELDCONTENT_SMTP_UC = 5,
                FIELDCONTENT_PARAM_FM = 6,
                FIELDCONTENT_PARAM_LM = 7
            }

            /// <summary>
            /// These values are also used by Group.Type, which is written there under the attribute
            /// name FieldType.
            /// </summary>
            public enum FieldType
            {
                UNDEFINED = 0,
                PRIMARYADDRESS = 1,
                ALIASADDRESS = 2,
                PROFILE = 3,
                USERID = 4,
                BILLINGCODE = 5,
                CSID = 6,
                HEADER = 7,
                BUSYRETRIES = 8,
                ERRORRETRIES = 9,
                RESOLUTION = 10,
                BLACKLIST = 11,
                DEFAULTCOUNTRYCODE = 12,
                DEFAULTAREACODE = 13,
                REPLYTO = 14,
                REPLYCC = 15,
                ERRORTO = 16,
                LANGUAGE = 17,
                REPLYFORMAT = 18,
                ONLYATTACHMENTS = 19,
                ATTACHTIFTOREPORT = 20,
                ATTACHERRORTIFTOREPORT = 21,
                REPLYSTATUSSORTING = 22,
                ADDPLUSPREFIXTOFAXNO = 23,
                BLOCKNAME = 24,
                USERNUMBER = 25,
                EXTENSION = 26,
                DOCUMENTFORMAT = 27,
                ACTIVE = 28,
                COMMENT = 29,
                SMSSOURCE = 30,
                MAXPARTS = 31,
                EMAILASPREFIX = 32,
                REPLACEWITHSPACES = 33,
                SENDASFLASH = 34,
                REQUESTSTATUSREPORT = 35,
                CLIENTNAME = 36,
                TEMPLATENAME = 37,
                DATEFORMAT = 38,
                TIMEFORMAT = 39,
                TIMEZONE = 40,
                P13N = 41,
                UCFG = 42,
                ADD_CSID = 43,
                ADD_BLOCKNAME = 44,
                ADD_USERNUMBER = 45,
                ADD_EXTENSION = 46,
                REPORTMAILFORMAT = 47,
                SUPPRESSFIRSTSTATUSMAIL = 48
                
            }
            #endregion

            #region Members
            private string name;
            private bool active;
            private FieldType type;
            private FieldContentType contentType;
            private string dataSourceFieldName;
            private string builder;
            private string defaultValue;
            private string fieldName;
            private string conversionName;
            private string separator;
            private TypeOfDelimiters delimiter;
            private CommonFunctions.ValidationLevel eMailValidationLevel;
            #endregion

            #region Properties
            [XmlAttribute]
            public string Name { get { return name; } set { name = value; } }
            [XmlAttribute]
            public bool Active { get { return active; } set { active = value; } }
            [XmlAttribute]
            public FieldType Type { get { return type; } set { type = value; } }
            [XmlAttribute]
            public FieldContentType ContentType { get { return contentType; } set { contentType = value; } }
            [XmlAttribute]
            public string DataSourceFieldName { get { return dataSourceFieldName; } set { dataSourceFieldName = value; } }
            [XmlAttribute]
            public string Builder { get { return builder; } set { builder = value; } }
            [XmlAttribute]
            public string DefaultValue { get { return defaultValue; } set { defaultValue = value; } }
            [XmlAttribute]
            public string FieldName { get { return fieldName; } set { fieldName = value; } }
            [XmlAttribute]
            public string ConversionName { get { return conversionName; } set { conversionName = value; } }
            [XmlAttribute]
            public string Separator { get { return separator; } set { separator = value; } }
            [XmlAttribute]
            public TypeOfDelimiters Delimiter { get { return delimiter; } set { delimiter = value; } }
            [XmlAttribute]
            public CommonFunctions.ValidationLevel EMailValidationLevel { get { return eMailValidationLevel; } set { eMailValidationLevel = value; } }
            #endregion

            #region Constructor
            public FieldMapping()
            {
                Clear();
            }
            /// <summary>
            /// Each convenience constructor clears first and then marks the mapping active, because
            /// Clear leaves Active false. Fields not passed in keep Clear's values.
            /// </summary>
            public FieldMapping(string NewName, FieldType NewType, FieldContentType NewContentType, string NewDataSourceFieldName)
            {
                Clear();
                Name = NewName;
                Type = NewType;
                ContentType = NewContentType;
                DataSourceFieldName = NewDataSourceFieldName;
                Active = true;
            }
            public FieldMapping(string NewName, FieldType NewType, FieldContentType NewContentType, string NewDataSourceFieldName, string NewDefaultValue)
            {
                Clear();
                Name = NewName;
                Type = NewType;
                ContentType = NewContentType;
                DataSourceFieldName = NewDataSourceFieldName;
                DefaultValue = NewDefaultValue;
                Active = true;
            }
            /// <summary>
            /// Adds Builder to the five-argument form; FieldName, ConversionName, Separator and
            /// Delimiter still come from Clear.
            /// </summary>
            public FieldMapping(string NewName, FieldType NewType, FieldContentType NewContentType, string NewDataSourceFieldName, string NewDefaultValue, string NewBuilder)
            {
                Clear();
                Name = NewName;
                Type = NewType;
                ContentType = NewContentType;
                DataSourceFieldName = NewDataSourceFieldName;
                DefaultValue = NewDefaultValue;
                Builder = NewBuilder;
                Active = true;
            }
            #endregion

            public void Clear()
            {
                Name = "";
                Active = false;
                Type = FieldType.UNDEFINED;
                ContentType = FieldContentType.UNDEFINED;
                DataSourceFieldName = "";
                Builder = "";
                DefaultValue = "";
                FieldName = "";
                ConversionName = "";
                Separator = "";
                Delimiter = TypeOfDelimiters.DEFAULT;
                // STRICT is the cleared e-mail validation level; Delimiter DEFAULT and the empty
                // strings mean nothing has been set.
                EMailValidationLevel = CommonFunctions.ValidationLevel.STRICT;
            }
        }

        // Interval
        public class Interval
        {
            #region Enumerator
            /// <summary>
            /// The type decides which unit Value counts in IsExpired: minutes, hours, or days (both
            /// WEEKDAY and DAY use days).
            /// </summary>
            public enum IntervalType
            {
                UNDEFINED = 0,
                MINUTE = 1,
                HOUR = 2,
                WEEKDAY = 3,
                DAY = 4
            }
            public enum TimePart
            {
                HOURS = 1,
                MINUTES = 2
            }
            #endregion
            #region Members
            private string name;
            private bool active;
            private string description;
            private IntervalType type;
            private int value;
            private string initialTime;
            #endregion
            #region Properties
            /// <summary>
            /// Hours and Minutes are computed from InitialTime on every read and are not stored in
            /// the XML.
            /// </summary>
            [XmlIgnore]
            public int Hours { get { return GetTimePart(InitialTime, TimePart.HOURS); } }
            [XmlIgnore]
            public int Minutes { get { return GetTimePart(InitialTime, TimePart.MINUTES); } }
            [XmlAttribute]
            public string Name { get { return name; } set { name = value; } }
            /// <summary>
            /// Active only affects the first-run gate in IsExpired. GetInterval and the type rules
            /// ignore it.
            /// </summary>
            [XmlAttribute]
            public bool Active { get { return active; } set { active = value; } }
            [XmlAttribute]
            public string Description { get { return description; } set { description = value; } }
            [XmlAttribute]
            public IntervalType Type { get { return type; } set { type = value; } }
            /// <summary>
            /// The field shares its name with the setter's implicit value parameter, so this.value
            /// is needed to store it.
            /// </summary>
            [XmlAttribute]
            public int Value { get { return value; } set { this.value = value; } }
            [XmlAttribute]
            public string InitialTime { get { return initialTime; } set { initialTime = value; } }
            #endregion

            #region Constructor
            public Interval()
            {
                Clear();
            }
            #endregion
            public void Clear()
            {
                Name = "";
                Description = "";
                Type = IntervalType.UNDEFINED;
                Value = 0;
                // An empty InitialTime makes Hours and Minutes 0, so a first run is measured from
                // midnight.
                InitialTime = "";
                Active = false;
            }

            // check if interval is expired
            public bool IsExpired(DateTime? LastTimeStamp)
            {
                // curTime is read once and used for all comparisons; the date part of initialTime
                // below comes from a second read of the clock.
                DateTime curTime = DateTime.Now;

                // on the first run nothing is done once the hour of the initial time has passed
                if ((Active) && (LastTimeStamp == null) && (curTime.Hour > this.Hours))
                {
                    // Example: InitialTime 13:45, never run, now 15:10. Hour 15 is past 13, so the
                    // entry waits. At 13:50 the hour is 13, which is not past it, so the type
                    // rules below decide. This gate applies only to Active intervals.
                    return false;
                }

                // Today's date at Hours:Minutes with seconds 0, built as text and parsed back with
                // the current culture; for 13:45 it is today at 13:45:00.
                DateTime initialTime = DateTime.Parse(DateTime.Now.ToShortDateString() + " " + Hours.ToString("00") + ":" + Minutes.ToString("00") + ":00");

                // Types not listed, such as UNDEFINED, are never expired.
                switch (Type)
                {
                    case (IntervalType.MINUTE):
                        // Never run: due once the clock reaches today's initial time, for example
                        // at 13:45:00 or later for 13:45.
                        if (LastTimeStamp == null)
                        {
                            if (curTime.CompareTo(initialTime) >= 0)
                                return true;
                            else
                                return false;
                        }
                        else
                        {
                            // After a run, due only when strictly more than Value minutes have
                            // passed. A last run at 13:50 with Value 15 becomes due after
                            // 14:05:00. A Value of 0 makes it due as soon as the clock has moved
                            // past the last run.
                            if (curTime > ((DateTime)LastTimeStamp).AddMinutes(Value))
                                return true;
                        }
                        break;

                    case (IntervalType.HOUR):
                        if (LastTimeStamp == null)
                        {
                            if (curTime.CompareTo(initialTime) >= 0)
                                return true;
                            else
                                return false;
                        }
                        else
                        {
                            // The same rule in hours: a last run at 08:00 with Value 2 becomes due
                            // after 10:00.
                            if (curTime > ((DateTime)LastTimeStamp).AddHours(Value))
                                return true;
                        }
                        break;

                    case (IntervalType.WEEKDAY):
                        if (LastTimeStamp == null)
                        {
                            // The weekend test applies only to the first run, which must not fall
                            // on a Saturday or Sunday.
                            if ((curTime >= initialTime) && curTime.DayOfWeek != DayOfWeek.Saturday && curTime.DayOfWeek != DayOfWeek.Sunday)
                                return true;
                            else
                                return false;
                        }
                        else
                        {
                            // Later runs just add Value days with no weekday test, so a run on
                            // Friday with Value 1 becomes due again on Saturday.
                            if (curTime > ((DateTime)LastTimeStamp).AddDays(Value))
                                return true;
                        }
                        break;

                    case (IntervalType.DAY):
                        if (LastTimeStamp == null)
                        {
                            // DAY differs from WEEKDAY only in having no weekend test on the first
                            // run.
                            if (curTime >= initialTime)
                                return true;
                            else
                                return false;
                        }
                        else
                        {
                            // A last run on Monday at 06:00 with Value 1 becomes due after Tuesday
                            // 06:00.
                            if (curTime > ((DateTime)LastTimeStamp).AddDays(Value))
                                return true;
                        }
                        break;

                    default:
                        return false;
                }

                // Reached when a break leaves the switch, which means the entry has run and its
                // period has not yet passed.
                return false;
            }

            // retrieve the numeric hour or minute part of a string 
            // represented time value format (like 13:45)
            public int GetTimePart(string Time, TimePart Part)
            {
                // TryParse sets its out value to 0 when parsing fails, so non-numeric parts give
                // 0.
                int retTimePart = 0;
                char[] SplitChar = new char[1] { ':' };
                // Examples: 13:45 gives hours 13 and minutes 45; 7 gives hours 7 and minutes 0,
                // since there is no second part. A null Time throws here.
                string[] splitTime = Time.Split(SplitChar);

                switch (Part)
                {
                    case (TimePart.HOURS):
                        // An empty or non-numeric part, as from a missing InitialTime, gives 0.
                        if (splitTime.Length > 0)
                        {
                            int.TryParse(splitTime[0], out retTimePart);
                        }
                        // Any hour above 23 becomes 0, so "24:00" reads as 00:00 and the date
                        // string built in IsExpired stays valid.
                        if (retTimePart > 23)
                            retTimePart = 0;
                        break;
                    case (TimePart.MINUTES):
                        // Parts after the second, as in 13:45:30, are ignored.
                        if (splitTime.Length > 1)
                        {
                            int.TryParse(splitTime[1], out retTimePart);
                        }
                        // A minute above 59 becomes 0, so 13:75 reads as 13:00.
                        if (retTimePart > 59)
                            retTimePart = 0;
                        break;
                }
                // Negative numbers such as -5 parse successfully and are raised to 0 here.
                if (retTimePart < 0)
                    retTimePart = 0;

                return retTimePart;
            }
        }

        // ConversionTable
        public class ConversionTable
        {
            #region Members
            private string name;
            private string description;
            private Conversion[] conversions;
            #endregion
            #region Properties
            [XmlAttribute]
            public string Name { get { return name; } set { name = value; } }
            [XmlAttribute]
            public string Description { get { return description; } set { description = value; } }
            /// <summary>
            /// Written as a nested element list, kept in the same order as the array.
            /// </summary>
            public Conversion[] Conversions { get { return conversions; } set { conversions = value; } }
            #endregion
            #region Constructor
            public ConversionTable()
            {
                Clear();
            }
            #endregion
            public void Clear()
            {
                Name = "";
                Description = "";
                Conversions = new Conversion[0];
            }
        }

        // Conversion
        public class Conversion
        {
            #region Enumerator
            public enum ConversionType
            {
                OFF = 0,
                EXACT = 1,
                EXACTCASE = 2,
                ALL = 3,
                LOWER = 4,
                UPPER = 5,
                SETDEFAULT = 6,
                CUT = 7,
                REGEX = 8,
                CONVERSION = 9,
                SHRINK = 10,
                INSERT = 11,
                REGEXREPLACE = 12,
                REGEXFORCE = 13,
                CONTAINS = 14,
                REGEXCONTAINS = 15,
                NORMALIZE_PLUS = 16,
                NORMALIZE_ZERO = 17,
                NORMALIZE_CCC_PLUS = 18,
                NORMALIZE_CCC_ZERO = 19
            }
            #endregion
            #region Members
            private ConversionType type;
            private string from;
            private string to;
            #endregion
            #region Properties
            [XmlAttribute]
            public ConversionType Type { get { return type; } set { type = value; } }
            [XmlAttribute]
            public string From { get { return from; } set { from = value; } }
            [XmlAttribute]
            public string To { get { return to; } set { to = value; } }
            #endregion
            #region Constructor
            public Conversion()
            {
                Clear();
            }
            #endregion

            public void Clear()
            {
                Type = ConversionType.OFF;
                From = "";
                To = "";
            }
        }

        // FilterTable
        public class FilterTable
        {
            #region Members
            private string name;
            private string description;
            private PermissionStatus defaultPermission;
            private Filter[] filters;
            #endregion
            #region Properties
            [XmlAttribute]
            public string Name { get { return name; } set { name = value; } }
            [XmlAttribute]
            public string Description { get { return description; } set { description = value; } }
            [XmlAttribute]
            public PermissionStatus DefaultPermission { get { return defaultPermission; } set { defaultPermission = value; } }
            public Filter[] Filters { get { return filters; } set { filters = value; } }
            #endregion
            #region Constructor
            public FilterTable()
            {
                Clear();
            }
            #endregion
            public void Clear()
            {
                Name = "";
                Description = "";
                DefaultPermission = PermissionStatus.ALLOW;
                Filters = new Filter[0];
            }
        }

        // Filter
        public class Filter
        {
            #region Enumerator
            /// <summary>
            /// Numbering starts at 1, so the zero value of this type names no member. Clear sets
            /// CONTAINS, so a new filter never holds the zero value.
            /// </summary>
            public enum ComparisonMethod
            {
                CONTAINS = 1,
                STARTSWITH = 2,
                ENDSWITH = 3,
                REGEX = 4
            }
            #endregion
            #region Members
            private PermissionStatus permission;
            private ComparisonMethod method;
            private string directoryAttribute;
            private string pattern;
            #endregion
            #region Properties
            [XmlAttribute]
            public PermissionStatus Permission { get { return permission; } set { permission = value; } }
            [XmlAttribute]
            public ComparisonMethod Method { get { return method; } set { method = value; } }
            [XmlAttribute]
            public string DirectoryAttribute { get { return directoryAttribute; } set { directoryAttribute = value; } }
            [XmlAttribute]
            public string Pattern { get { return pattern; } set { pattern = value; } }
            #endregion
            #region Constructor
            public Filter()
            {
                Clear();
            }
            #endregion
            public void Clear()
            {
                Permission = PermissionStatus.ALLOW;
                Method = ComparisonMethod.CONTAINS;
                DirectoryAttribute = "";
                Pattern = "";
            }
        }

        // GroupTable
        public class GroupTable
        {
            #region Members
            private string name;
            private string description;
            private PermissionStatus defaultPermission;
            private Group[] groups;
            #endregion
            #region Properties
            [XmlAttribute]
            public string Name { get { return name; } set { name = value; } }
            [XmlAttribute]
            public string Description { get { return description; } set { description = value; } }
            [XmlAttribute]
            public PermissionStatus DefaultPermission { get { return defaultPermission; } set { defaultPermission = value; } }
            public Group[] Groups { get { return groups; } set { groups = value; } }
            #endregion
            #region Constructor
            public GroupTable()
            {
                Clear();
            }
            #endregion
            public void Clear()
            {
                Name = "";
                Description = "";
                DefaultPermission = PermissionStatus.ALLOW;
                Groups = new Group[0];
            }
        }

        // Group
        public class Group
        {
            #region Members
            private PermissionStatus _permission;
            private string _groupDN;
            private bool _recursiveGroupLookup;
            private FieldMapping.FieldType _type;
            private string _value;
            #endregion
            #region Properties
            [XmlAttribute]
            public PermissionStatus Permission { get { return _permission; } set { _permission = value; } }
            /// <summary>
            /// The setter lowercases the text, and the getter passes it through
            /// CommonFunctions.ConvertToCanonicalName on each read, so serialization writes the
            /// converted form. A null value throws on ToLower.
            /// </summary>
            [XmlAttribute]
            public string GroupDN { get { return CommonFunctions.ConvertToCanonicalName(_groupDN); } set { _groupDN = value.ToLower(); } }
            [XmlAttribute]
            public bool RecursiveGroupLookup { get { return _recursiveGroupLookup; } set { _recursiveGroupLookup = value; } }
            /// <summary>
            /// Written as the FieldType and FieldValue attributes, names that differ from the
            /// property names.
            /// </summary>
            [XmlAttribute("FieldType")]
            public FieldMapping.FieldType Type { get { return _type; } set { _type = value; } }
            [XmlAttribute("FieldValue")]
            public string Value { get { return _value; } set { _value = value; } }
            #endregion
            #region Constructor
            public Group()
            {
                Clear();
            }
            #endregion
            /// <summary>
            /// Clear writes the fields directly, bypassing the GroupDN setter, and turns recursive
            /// lookup on by default.
            /// </summary>
            public void Clear()
            {
                _permission = PermissionStatus.ALLOW;
                _groupDN = "";
                _recursiveGroupLookup = true;
                _type = FieldMapping.FieldType.UNDEFINED;
                _value = "";
            }
        }

        // Fax Inbound Options
        public class FaxInboundOptions
        {
            #region Enumerator
            public enum ErrorHandlingOptions
            {
                DROPFILE = 0,
                DROPENTRY = 1
            }
            public enum ProcessingOptions
            {
                NOMATCH = 0,
                BLOCKNUMBER = 1,
                EXTENSION = 2,
                BLOCKEXTENSION = 3
            }
            #endregion
            #region Members
            private int maximumEMailLength;
            private ErrorHandlingOptions errorHandling;
            private ProcessingOptions option;
            #endregion
            #region Properties
            [XmlAttribute]
            public int MaximumEMailLength { get { return maximumEMailLength; } set { maximumEMailLength = value; } }
            [XmlAttribute]
            public ErrorHandlingOptions ErrorHandling { get { return errorHandling; } set { errorHandling = value; } }
            [XmlAttribute]
            public ProcessingOptions Option { get { return option; } set { option = value; } }
            #endregion
            #region Constructor
            public FaxInboundOptions()
            {
                Clear();
            }
            #endregion
            public void Clear()
            {
                // 900 is the cleared default, unlike the 0 that SetMaximumEMailLength stores for
                // input without digits.
                MaximumEMailLength = 900;
                ErrorHandling = ErrorHandlingOptions.DROPENTRY;
                Option = ProcessingOptions.NOMATCH;
            }
            // Set FaxInboundMaximumLength 
            public void SetMaximumEMailLength(string Number)
            {
                string num = "";
                Regex cnumRemover;

                // remove non-numeric characters
                try
                {
                    // The pattern matches single digits; the loop below joins every digit in order
                    // and drops everything else.
                    cnumRemover = new Regex(@"\d", RegexOptions.IgnoreCase);
                }
                catch
                {
                    // error building the regular expression -> change to default value
                    MaximumEMailLength = 0;
                    return;
                }

                // Example: "max 1,200 chars" gives 1200, and leading zeros vanish in the
                // conversion, so 0900 gives 900. A null Number throws from Match.
                Match match = cnumRemover.Match(Number);
                while (match.Success)
                {
                    num += match.Value;
                    match = match.NextMatch();
                }

                if (string.IsNullOrWhiteSpace(num))
                {
                    MaximumEMailLength = 0;
                    return;
                }
                // A digit string beyond the int range, such as eleven nines, makes Convert.ToInt32
                // throw an OverflowException.
                MaximumEMailLength = Convert.ToInt32(num);
            }
        }


        // AdditionalOption
        public class AdditionalOptionSet
        {
            #region Members
            private string name;
            private bool redundancyCheck;
            private string forcedUpload;
            private bool duplicateMailAddressesAllowed;
            #endregion

            #region Properties
            [XmlAttribute]
            public string Name { get { return name; } set { name = value; } }
            [XmlAttribute]
            public bool RedundancyCheck { get { return redundancyCheck; } set { redundancyCheck = value; } }
            [XmlAttribute]
            public string ForcedUpload { get { return forcedUpload; } set { forcedUpload = value; } }
            [XmlAttribute]
            public bool DuplicateMailAddressesAllowed { get { return duplicateMailAddressesAllowed; } set { duplicateMailAddressesAllowed = value; } }
            #endregion

            #region Constructor
            public AdditionalOptionSet()
            {
                Clear();
            }
            // named option set
            public AdditionalOptionSet(string AdditionalOptionSetName)
            {
                // The named constructor only adds the name to the cleared defaults.
                Clear();
                Name = AdditionalOptionSetName;
            }
            #endregion

            public void Clear()
            {
                Name = "";
                // A cleared set turns the redundancy check on and disallows duplicate mail
                // addresses. ForcedUpload is kept as a plain string.
                RedundancyCheck = true;
                ForcedUpload = "12c3d";
                DuplicateMailAddressesAllowed = false;
            }
        }

        // XML-Filecheck-Result
        public class XMLFileCheckResult
        {
            /// <summary>
            /// NoResult is the state before any check, and OK is the only status that comes with a
            /// parsed Version.
            /// </summary>
            public enum CheckResult
            {
                NoResult = 0,
                OK = 1,
                MissingFileName = 2,
                FileNotFound = 3,
                NoContent = 4,
                WrongFileType = 5,
                NoVersion = 6,
                EmptyVersion = 7
            }

            #region Members
            private decimal _version;
            private string _message;
            private CheckResult _result;
            #endregion

            #region Properties
            public decimal Version
            {
                get { return _version; }
                set { _version = value; }
            }
            public string Message
            {
                get { return _message; }
                set { _message = value; }
            }
            public CheckResult Result
            {
                get { return _result; }
                set { _result = value; }
            }
            #endregion

            #region Constructor
            public XMLFileCheckResult()
            {
                Clear();
            }
            #endregion

            public void Clear()
            {
                // A fresh result starts here too, so Message is empty until SetMessage runs.
                Version = 0.0M;
                Message = "";
                Result = CheckResult.NoResult;
            }
            public void SetMessage(CheckResult Status)
            {
                Result = Status;
                // The message is the status name itself, for example FileNotFound, so callers get
                // no text beyond the enum name.
                Message = Result.ToString();
            }
        }
        #endregion
    }
}
