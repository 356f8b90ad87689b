/*
 * Runs an endless loop that reads directory objects over LDAP or the global catalog, turns them
 * into text lines for one of five sync types and posts the result by HTTP POST to a configured
 * server, gzip-compressed when the credential asks for it. Run picks the next due sync config and
 * merges every matching due config into one batch. GetDirSyncEntries fills a shared list of
 * DravotecActiveDirectoryItem objects and its index sorters, and one of the Get…Entries builders
 * turns that list into lines. The lines become a UTF-8 stream whose fingerprint can suppress an
 * unchanged upload; the data is then archived, optionally written to an output file and summarised
 * in a report mail. All state lives in static fields shared by every method, so DirSyncConfig must
 * be loaded before any other method is used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ManualMD5;
using DorneVex;

namespace CalvoTor
{
    public class DirSync
    {
        /// <summary>
        /// Parsed configuration read by nearly every method; Run creates and reads it before the
        /// loop and re-reads it whenever CalvoTor.ForceConfigReRead is set.
        /// </summary>
        public static Config DirSyncConfig;
        /// <summary>
        /// Upload log used for the fingerprint redundancy check; Run creates it once under the data
        /// path's Logs folder, after SetDefaultValues has fixed that path.
        /// </summary>
        public static DirSyncLog DirSyncLogData;
        /// <summary>
        /// Trimmed content of EMailValidationRegex.txt in the application root, loaded at start and
        /// again on every config re-read.
        /// </summary>
        public static string CustomEMailValidationRegexPattern;
        /// <summary>
        /// The sync config that opened the current batch; output format, separator, credential,
        /// file names, end marker and the statistics key all come from it, not from the other
        /// configs merged into the batch.
        /// </summary>
        private static Config.SyncConfig baseSyncConfig;
        /// <summary>
        /// Expected certificate hash for the upload in progress; UploadToDravotec sets it before
        /// the request and clears it in its finally block, and
        /// MyServerCertificateValidationCallback compares the server certificate against it.
        /// </summary>
        private static string serverSslCertSha1Fingerprint;
        /// <summary>
        /// Separators for the builders: ManagedMail uses all four in the fixed order pipe, tab,
        /// colon, comma, while the other sync types fall back to comma or tab only when the
        /// config's Separator is blank.
        /// </summary>
        private static string pipeSeparator = "|";
        private static string tabSeparator = "\t";
        private static string semicolonSeparator = ";";
        private static string colonSeparator = ":";
        private static string commaSeparator = ",";
        /// <summary>
        /// Table of calling codes: entries are split on '|' and each is 'code,flag'. Run loads it
        /// into validITUCodes; a flag of 0 lets ValidatePhoneNumber drop a zero that directly
        /// follows the code, a flag of 1 keeps it. A code listed twice keeps the flag of its first
        /// entry.
        /// </summary>
        private static string defaultValidITUCodes = "+93,0|+355,0|+213,0|+376,0|+244,0|+54,0|+7,0|+297,0|+247,0|+61,0|+43,0|+994,0|+973,0|+880,0|+375,0|+32,0|+501,0|+229,0|+975,0|+591,0|+387,0|+267,0|+55,0|+673,0|+359,0|+226,0|+257,0|+855,0|+237,0|+1,0|+238,0|+236,0|+235,0|+56,0|+86,0|+57,0|+269,0|+242,0|+243,0|+682,0|+506,0|+225,0|+385,0|+53,0|+357,0|+420,0|+45,0|+253,0|+593,0|+20,0|+503,0|+240,0|+291,0|+372,0|+251,0|+298,0|+500,0|+679,0|+358,0|+33,0|+594,0|+689,0|+241,0|+220,0|+49,0|+233,0|+350,0|+44,0|+30,0|+299,0|+590,0|+502,0|+224,0|+245,0|+592,0|+509,0|+504,0|+852,0|+36,0|+354,0|+91,0|+62,0|+98,0|+964,0|+353,0|+972,0|+39,1|+81,0|+962,0|+7,0|+254,0|+686,0|+850,0|+82,0|+965,0|+996,0|+856,0|+371,0|+961,0|+266,0|+231,0|+218,0|+423,0|+370,0|+352,0|+853,0|+389,0|+261,0|+265,0|+60,0|+960,0|+223,0|+356,0|+692,0|+596,0|+222,0|+230,0|+269,0|+52,0|+691,0|+373,0|+377,0|+976,0|+382,0|+212,0|+258,0|+95,0|+264,0|+674,0|+977,0|+31,0|+599,0|+687,0|+64,0|+505,0|+227,0|+234,0|+683,0|+47,0|+968,0|+92,0|+680,0|+970,0|+507,0|+675,0|+595,0|+51,0|+63,0|+48,0|+351,0|+1,0|+974,0|+262,0|+40,0|+7,0|+250,0|+290,0|+508,0|+685,0|+378,0|+239,0|+966,0|+221,0|+381,0|+248,0|+232,0|+65,0|+421,0|+386,0|+677,0|+252,0|+27,0|+34,0|+94,0|+249,0|+597,0|+268,0|+46,0|+41,0|+963,0|+886,0|+992,0|+255,0|+66,0|+670,0|+228,0|+690,0|+676,0|+216,0|+90,0|+993,0|+688,0|+256,0|+380,0|+971,0|+44,0|+1,0|+598,0|+998,0|+678,0|+379,0|+58,0|+84,0|+681,0|+967,0|+260,0|+263,0|+34,0|+34,0";
        /// <summary>
        /// Filled once from defaultValidITUCodes at the start of Run; keys are codes with a leading
        /// '+', values say whether a zero after the code is kept.
        /// </summary>
        private static SortedList<string, bool> validITUCodes = new SortedList<string, bool>();
        /// <summary>
        /// Delimiter kind wrapped around the whole JSON object on ManagedMail P13N and UCFG lines.
        /// </summary>
        private static Config.TypeOfDelimiters jsonStringDelimiter = Config.TypeOfDelimiters.CURLYBRACKETS;
        /// <summary>
        /// Delimiter placed around non-empty fields and header names in the Mail2Fax, Mail2SMS and
        /// FaxInbound tables.
        /// </summary>
        private static string defaultSingleDelimiter = CommonFunctions.GetDelimiters(Config.TypeOfDelimiters.DOUBLEQUOTES);
        /// <summary>
        /// UTF-8 without a byte order mark, so the uploaded body and its fingerprint contain only
        /// the line text.
        /// </summary>
        private static Encoding streamEncoding = new UTF8Encoding(false);
        /// <summary>
        /// Gate for DeleteOldFiles: while it holds a time less than two hours ago, deletion is
        /// skipped.
        /// </summary>
        private static DateTime? LastFileDeletion = null;
        /// <summary>
        /// Report text for one batch, keyed by sync type name; AddToStatistics appends to it and
        /// Run turns it into the feedback mail. It is cleared at the start of every batch.
        /// </summary>
        private static SortedList<string, string> Statistics = new SortedList<string, string>();
        /// <summary>
        /// Statistics object created only by GetMapFileEntries; reset to null at each batch start,
        /// so statistic lines are appended only to ManagedMail batches.
        /// </summary>
        private static DirSyncInformation DirSyncInfo = null;

        /// <summary>
        /// Permissions are cast straight from configured integers, so a configured 0 means ALLOWED,
        /// 1 DENIED and -1 NOMATCH.
        /// </summary>
        public enum FilterResult { NOMATCH = -1, ALLOWED = 0, DENIED = 1 }

        /// <summary>
        /// Bit flags that tell BuildOutField how to clean and wrap a value; it applies them in the
        /// order trim, lower-case, underscore replacement, delimiting.
        /// </summary>
        private enum OutputFieldHandling
        {
            AddDelimiter = 1,
            AddDelimiterToEmptyField = 2,
            TrimContent = 4,
            ConvertToLowerCase = 8,
            ReplaceUnderscoreWithDash = 16,
            /// <summary>
            /// 29 is 1 + 4 + 8 + 16: delimit non-empty values, trim, lower-case and turn
            /// underscores into dashes, so a value written as AB_CD comes out as ab-cd inside
            /// delimiters.
            /// </summary>
            EnumToString = 29
        }

        /// <summary>
        /// AddServiceTypeToURL appends the member name as the 'type' query parameter, except for
        /// def; Run casts four sync types to this enum by their numeric value.
        /// </summary>
        public enum URLServiceType { def, rmx, m2f, f2m, m2s }

        /// <summary>
        /// Returns only when the config file fails its check, cannot be read, or the code table
        /// holds a non-numeric flag; otherwise it loops forever, sleeping 500 ms after each pass.
        /// </summary>
        public void Run()
        {
            // Entries without a code are skipped and an entry without a flag counts as false.
            string[] itum = defaultValidITUCodes.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string itu in itum)
            {
                string[] field = itu.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (field.Length >= 1 && field[0].Trim().Length > 0 && !validITUCodes.ContainsKey(field[0].Trim()))
                {
                    Boolean validity = false;
                    if (field.Length > 1)
                    {
                        // The flag is read as an integer and any non-zero value counts as true; a
                        // non-numeric flag throws, and Run has no handler for it.
                        validity = Convert.ToBoolean(Convert.ToInt32(field[1]));
                    }
                    validITUCodes.Add(field[0].Trim(), validity);
                }
            }

            CalvoTor.DirSyncLogger.LogIt(null, "Dravotec DirSyc MainThread started - Version: " + CalvoTor.ApplicationVersion, Logger.LogLevel.INFO, Logger.LogType.EVENTLOG, false, true);

            DirSyncConfig = new Config();
            // Check validates the file first; only an OK result leads to Read, and a read that
            // leaves ReadingTimeStamp empty also ends Run.
            Config.XMLFileCheckResult checkResult = DirSyncConfig.Check(CalvoTor.ConfigFileName);
            if (checkResult.Result == Config.XMLFileCheckResult.CheckResult.OK)
            {
                DirSyncConfig.Read(CalvoTor.ConfigFileName);
                if (!DirSyncConfig.ReadingTimeStamp.HasValue)
                {
                    CalvoTor.DirSyncLogger.LogIt(null, string.Format("Configuration file ({0}) not found or error while reading.", CalvoTor.ConfigFileName), Logger.LogLevel.ERROR, Logger.LogType.EVENTLOG, false, true);
                    return;
                }
                // Loaded only after a successful read; the same file is reloaded whenever the
                // configuration is re-read in the loop.
                CustomEMailValidationRegexPattern = FileTools.FileToString(CalvoTor.ApplicationRootPath + "\\EMailValidationRegex.txt").Trim();
            }
            else
            {
                CalvoTor.DirSyncLogger.LogIt(null, string.Format("Check-Configuration file ({0}) error: {1}", CalvoTor.ConfigFileName, checkResult.Message), Logger.LogLevel.ERROR, Logger.LogType.EVENTLOG, false, true);
                return;
            }

            // Must follow the read: it copies the data path options to CalvoTor and points the
            // logger at its path before the file log or GetDataPath is used.
            SetDefaultValues();

            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Dravotec DirSyc Version: " + CalvoTor.ApplicationVersion + " started.", Logger.LogLevel.INFO, Logger.LogType.FILELOG, false, true);
            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Configuration File parsed: " + DirSyncConfig.Filename + "  (Version: " + DirSyncConfig.Options.ConfigFileVersion.ToString().Replace(",", ".") + ")", Logger.LogLevel.INFO, Logger.LogType.BOTH, false, true);
            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "ApplicationRootPath: " + CalvoTor.ApplicationRootPath, Logger.LogLevel.INFO, Logger.LogType.FILELOG, false, true);
            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "ApplicationDataPath: " + GetDataPath(), Logger.LogLevel.INFO, Logger.LogType.FILELOG, false, true);

            // Created once, so its path stays fixed even if a later config re-read changes the
            // data path options.
            DirSyncLogData = new DirSyncLog(GetDataPath() + "\\Logs\\CalvoTorLog.xml");

            // Each pass handles at most one batch of merged configs, then re-read requests and
            // file cleanup, then the pause.
            while (true)
            {
                // Per-batch collections passed into every GetDirSyncEntries call of the batch, so
                // data from all merged configs accumulates in them: domains holds distinct mail
                // domains, p13nIndex and ucfgIndex hold field names in the order first seen.
                ArrayList domains = new ArrayList();
                ArrayList p13nIndex = new ArrayList();
                ArrayList ucfgIndex = new ArrayList();

                // A negative index means no config is due now; the pass then only checks for a
                // re-read request, cleans old files and sleeps.
                int syncConfigIndex = DirSyncConfig.GetNextSyncEntry();
                if (syncConfigIndex >= 0)
                {
                    baseSyncConfig = DirSyncConfig.SyncConfigs[syncConfigIndex];
                    // One time stamp for the whole batch; every merged config gets it as
                    // LastActionTimeStamp, and WriteToFile builds archive file names from the base
                    // config's copy.
                    DateTime actionTimeStamp = DateTime.Now;
                    List<DravotecActiveDirectoryItem> syncEntries = new List<DravotecActiveDirectoryItem>();
                    // The sorters map a distinguished name (users as read, groups lower-cased) or
                    // a primary address to an index in syncEntries; those indices stay valid
                    // because entries are only appended during a batch.
                    SortedList<string, int> userSorter = new SortedList<string, int>();
                    SortedList<string, int> groupSorter = new SortedList<string, int>();
                    SortedList<string, int> mailAddressSorter = new SortedList<string, int>();
                    ArrayList uploadLines = null;
                    DirSyncInfo = null;
                    Statistics.Clear();

                    // Once a read fails, later matching configs are not read but still receive the
                    // time stamp, and the batch yields no upload, archive or report.
                    bool readSuccessful = true;
                    // Starts at the chosen config and merges every later config that is active,
                    // due and equal to it in all the listed settings, so they build one data set
                    // and one upload.
                    for (int i = syncConfigIndex; i < DirSyncConfig.SyncConfigs.Length; i++)
                    {
                        Config.SyncConfig syncConfig = DirSyncConfig.SyncConfigs[i];
                        if (syncConfig.Active
                            && syncConfig.CustomerNumber == baseSyncConfig.CustomerNumber
                            && syncConfig.CredentialName == baseSyncConfig.CredentialName
                            && syncConfig.WriteToFileName == baseSyncConfig.WriteToFileName
                            && syncConfig.IncludeFileName == baseSyncConfig.IncludeFileName
                            && syncConfig.IntervalName == baseSyncConfig.IntervalName
                            && syncConfig.SyncType == baseSyncConfig.SyncType
                            && syncConfig.Separator == baseSyncConfig.Separator
                            && syncConfig.CollectStatisticalInformation == baseSyncConfig.CollectStatisticalInformation
                            && DirSyncConfig.IsExpired(syncConfig))
                        {
                            if (readSuccessful)
                            {
                                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, string.Format("Reading ActiveDirectory Objects [CONFIG:{0}]", syncConfig.Name), Logger.LogLevel.INFO, Logger.LogType.FILELOG);
                                // Each read appends to the same syncEntries and sorters, so
                                // objects found by an earlier config of the batch take part in
                                // later duplicate and permission checks.
                                readSuccessful = GetDirSyncEntries(i, ref syncEntries, domains, p13nIndex, ucfgIndex, userSorter, groupSorter, mailAddressSorter);
                            }
                            else
                            {
                                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, string.Format("Reading ActiveDirectory Objects skipped, due to a former Error [CONFIG:{0}]", syncConfig.Name), Logger.LogLevel.INFO, Logger.LogType.FILELOG);
                            }
                            // Set whether the read ran or was skipped.
                            syncConfig.LastActionTimeStamp = actionTimeStamp;
                        }
                    }

                    if (readSuccessful)
                    {
                        // Starting value only; each builder below except ManagedMail replaces it
                        // with the config's Separator or its own fallback.
                        string separator = semicolonSeparator;
                        FunctionResult faxInboundResult = new FunctionResult();
                        Stream uploadStream;
                        bool upload;
                        bool expired;

                        switch (baseSyncConfig.SyncType)
                        {
                            case Config.SyncConfig.DirSyncType.MANAGEDMAIL:
                                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "ManagedMail: Creating Datastream", Logger.LogLevel.INFO, Logger.LogType.FILELOG);
                                // Order matters: GetMapFileEntries uses index 0 after the customer
                                // number, 1 between fields, 2 between a JSON key and its value and
                                // 3 between JSON pairs.
                                string[] separators = new string[] { pipeSeparator, tabSeparator, colonSeparator, commaSeparator };
                                uploadLines = GetMapFileEntries(baseSyncConfig, ref syncEntries, domains, separators, baseSyncConfig.CustomerNumber, baseSyncConfig.EOFMarker);
                                break;

                            case Config.SyncConfig.DirSyncType.MAIL2SMS:
                                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Mail2SMS: Creating Datastream", Logger.LogLevel.INFO, Logger.LogType.FILELOG);
                                // A blank or whitespace Separator falls back to a comma.
                                separator = string.IsNullOrWhiteSpace(baseSyncConfig.Separator) ? commaSeparator : baseSyncConfig.Separator;
                                uploadLines = GetMail2SMSEntries(baseSyncConfig, ref syncEntries, separator, baseSyncConfig.EOFMarker);
                                break;

                            case Config.SyncConfig.DirSyncType.MAIL2FAX:
                                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Mail2Fax: Creating Datastream", Logger.LogLevel.INFO, Logger.LogType.FILELOG);
                                separator = string.IsNullOrWhiteSpace(baseSyncConfig.Separator) ? commaSeparator : baseSyncConfig.Separator;
                                uploadLines = GetMail2FaxEntries(baseSyncConfig, ref syncEntries, separator, baseSyncConfig.EOFMarker, p13nIndex);
                                break;

                            case Config.SyncConfig.DirSyncType.FAXINBOUND:
                                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "FaxInbound: Creating Datastream", Logger.LogLevel.INFO, Logger.LogType.FILELOG);
                                separator = string.IsNullOrWhiteSpace(baseSyncConfig.Separator) ? commaSeparator : baseSyncConfig.Separator;
                                // FaxInbound returns a FunctionResult so that address-length
                                // errors travel with the lines; Run later reads those errors for
                                // the DROPFILE decision and the report mail.
                                faxInboundResult = GetFaxInboundEntries(baseSyncConfig, ref syncEntries, separator, baseSyncConfig);
                                uploadLines = faxInboundResult.ResultList;
                                break;

                            case Config.SyncConfig.DirSyncType.USERMAILREF:
                                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "UserMailReferenceDump: Creating Datastream", Logger.LogLevel.INFO, Logger.LogType.FILELOG);
                                // User mail reference lines default to tab-separated fields.
                                separator = string.IsNullOrWhiteSpace(baseSyncConfig.Separator) ? tabSeparator : baseSyncConfig.Separator;
                                uploadLines = GetUserMailRefEntries(baseSyncConfig, ref syncEntries, separator, baseSyncConfig.CustomerNumber);
                                break;

                            case Config.SyncConfig.DirSyncType.UNDEFINED:
                                break;
                        }

                        // Statistic lines go after the builder's end marker, and only when the
                        // config collects statistics and the builder created DirSyncInfo.
                        if (DirSyncInfo != null && uploadLines != null && baseSyncConfig.CollectStatisticalInformation)
                        {
                            string statisticLine = DirSyncInfo.Write();
                            if (!string.IsNullOrWhiteSpace(statisticLine))
                            {
                                uploadLines.Add(statisticLine);
                            }
                            statisticLine = DirSyncInfo.WriteJson();
                            if (!string.IsNullOrWhiteSpace(statisticLine))
                            {
                                uploadLines.Add(statisticLine);
                            }
                        }

                        // A null list yields an empty stream, which takes the 'No Data to upload'
                        // branch below.
                        uploadStream = ArrayListToStream(uploadLines);
                        upload = false;
                        expired = true;
                        if (uploadStream != null)
                        {
                            if (uploadStream.Length > 0)
                            {
                                // ComputeMD5 reads from the current position to the end, so the
                                // stream must still be at 0 here; it leaves the stream at its end,
                                // which is why the position is reset before copying the bytes.
                                string fingerprint = ComputeMD5(uploadStream);
                                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "UploadStream created [LENGTH:" + uploadStream.Length.ToString() + "] [FINGERPRINT:" + fingerprint + "]", Logger.LogLevel.DEBUG, Logger.LogType.FILELOG);
                                AddToStatistics(Statistics, baseSyncConfig.SyncType.ToString(), "Data fingerprint                 : " + fingerprint);

                                // dataToStore keeps the uncompressed bytes for the archive and
                                // output file, while dataToPost may be replaced by the gzip form.
                                byte[] dataToStore = new byte[uploadStream.Length];
                                uploadStream.Position = 0;
                                uploadStream.Read(dataToStore, 0, (int)uploadStream.Length);

                                // Without a matching credential nothing is uploaded, but archiving
                                // and the output file below still happen.
                                int credentialIndex = DirSyncConfig.FindCredential(baseSyncConfig.CredentialName);
                                if (credentialIndex > -1)
                                {
                                    byte[] dataToPost = new byte[dataToStore.Length];
                                    dataToStore.CopyTo(dataToPost, 0);
                                    if (DirSyncConfig.Credentials[credentialIndex].Compression == Config.Credential.CompressionType.GZIP)
                                    {
                                        // Only the posted copy is compressed; the archive and
                                        // output file always receive plain text.
                                        dataToPost = Compress(dataToStore).ToArray();
                                        if (DirSyncConfig.Options.AdvancedTraceLogs)
                                        {
                                            // Trace copy of the compressed body, written to the
                                            // archive folder with a .gzip extension.
                                            WriteToFile(baseSyncConfig, dataToPost, "", "gzip");
                                        }
                                        CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "DataCompression: [UNCOMPRESSED-BYTES|" + dataToStore.Length.ToString("#,##0").Trim() + "] [COMPRESSED-BYTES|" + dataToPost.Length.ToString("#,##0").Trim() + "]", Logger.LogLevel.DEBUG, Logger.LogType.FILELOG);
                                    }

                                    URLServiceType serviceType = URLServiceType.def;
                                    // These four sync types are cast to URLServiceType by number,
                                    // so their SyncType values must line up with the
                                    // URLServiceType members; USERMAILREF keeps def and gets no
                                    // type parameter.
                                    if (baseSyncConfig.SyncType == Config.SyncConfig.DirSyncType.MANAGEDMAIL
                                        || baseSyncConfig.SyncType == Config.SyncConfig.DirSyncType.MAIL2FAX
                                        || baseSyncConfig.SyncType == Config.SyncConfig.DirSyncType.FAXINBOUND
                                        || baseSyncConfig.SyncType == Config.SyncConfig.DirSyncType.MAIL2SMS)
                                    {
                                        serviceType = (URLServiceType)baseSyncConfig.SyncType;
                                    }

                                    upload = true;
                                    // With DROPFILE handling, an address list that exceeded the
                                    // maximum length blocks the upload, while the archive and
                                    // output file are still written.
                                    if (faxInboundResult != null && faxInboundResult.HasErrors
                                        && baseSyncConfig.FaxInboundSettings.ErrorHandling == Config.FaxInboundOptions.ErrorHandlingOptions.DROPFILE
                                        && baseSyncConfig.SyncType == Config.SyncConfig.DirSyncType.FAXINBOUND)
                                    {
                                        upload = false;
                                    }

                                    // Default for the case without a redundancy check: the data
                                    // counts as changed.
                                    expired = true;
                                    // Redundancy checking needs the credential to name an
                                    // additional option set with RedundancyCheck on;
                                    // CheckFingerprintExpired then judges this fingerprint under
                                    // the credential name, with ForcedUpload passed through.
                                    int additionalOptionIndex = DirSyncConfig.FindAdditionalOptionSet(DirSyncConfig.Credentials[credentialIndex].AdditionalOptionName);
                                    if (additionalOptionIndex > -1 && upload)
                                    {
                                        Config.AdditionalOptionSet additionalOptions = DirSyncConfig.AdditionalOptions[additionalOptionIndex];
                                        CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, string.Format("Additional-Option: [NAME:{0}]", additionalOptions.Name), Logger.LogLevel.DEBUG, Logger.LogType.FILELOG);
                                        if (additionalOptions != null && additionalOptions.RedundancyCheck)
                                        {
                                            expired = DirSyncLogData.CheckFingerprintExpired(DirSyncConfig.Credentials[credentialIndex].Name, fingerprint, additionalOptions.ForcedUpload);
                                            if (!expired)
                                            {
                                                upload = false;
                                            }
                                        }
                                    }

                                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, string.Format("Expiry-Check: [EXPIRED:{0}] [UPLOAD:{1}]", expired, upload), Logger.LogLevel.DEBUG, Logger.LogType.FILELOG);

                                    if (upload)
                                    {
                                        // The call returns server text on success or text tagged
                                        // '[ERROR-UPLOAD]' on any failure; it does not throw.
                                        string serverResponse = UploadToDravotec(DirSyncConfig.Credentials[credentialIndex], serviceType, dataToPost);
                                        CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Upload-Response: {" + serverResponse + "}", Logger.LogLevel.DEBUG, Logger.LogType.FILELOG);
                                        // UploadToDravotec marks its own failures with this tag;
                                        // any other response text counts as success.
                                        if (serverResponse.Contains("[ERROR-UPLOAD]"))
                                        {
                                            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "No Data uploaded.", Logger.LogLevel.WARN, Logger.LogType.BOTH, true);
                                        }
                                        else
                                        {
                                            // Entry and line counts reach the log and the report
                                            // only after a successful upload.
                                            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, syncEntries.Count.ToString() + " ActiveDirectoryEntries read.", Logger.LogLevel.INFO, Logger.LogType.FILELOG);
                                            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, uploadLines.Count.ToString() + " Lines (Filehandles included) uploaded.", Logger.LogLevel.DEBUG, Logger.LogType.FILELOG);
                                            AddToStatistics(Statistics, baseSyncConfig.SyncType.ToString(), "ActiveDirectoryEntries read      : " + syncEntries.Count.ToString());
                                            AddToStatistics(Statistics, baseSyncConfig.SyncType.ToString(), "Lines (Filehandles included)     : " + uploadLines.Count.ToString());
                                        }
                                    }
                                    else if (!expired)
                                    {
                                        CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "No Data uploaded due to equal data content.", Logger.LogLevel.INFO, Logger.LogType.FILELOG, true);
                                    }
                                    else
                                    {
                                        CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "No Data uploaded due to errors with data.", Logger.LogLevel.WARN, Logger.LogType.BOTH, true);
                                    }
                                }

                                // Archive copy only when the archiving days are positive; the same
                                // setting drives DeleteOldFiles on the Archive folder.
                                if (DirSyncConfig.Options.FileArchivingDays > 0)
                                {
                                    string archiveFile = WriteToFile(baseSyncConfig, dataToStore);
                                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Data archived to file: " + archiveFile, Logger.LogLevel.INFO, Logger.LogType.FILELOG);
                                    AddToStatistics(Statistics, baseSyncConfig.SyncType.ToString(), "Data archived to file            : " + archiveFile);
                                }

                                // The output file name may be relative, in which case WriteToFile
                                // places it under the data path; GetFileSize returns -1 or -2
                                // instead of a size when the name is empty or the file is missing.
                                if (baseSyncConfig.WriteToFileName.Trim().Length > 0)
                                {
                                    long fileSize = GetFileSize(WriteToFile(baseSyncConfig, dataToStore, baseSyncConfig.WriteToFileName));
                                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Data stored to file: " + baseSyncConfig.WriteToFileName, Logger.LogLevel.INFO, Logger.LogType.FILELOG);
                                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Filesize: " + fileSize.ToString("#,##0"), Logger.LogLevel.INFO, Logger.LogType.FILELOG);
                                    AddToStatistics(Statistics, baseSyncConfig.SyncType.ToString(), "Data stored to file              : " + baseSyncConfig.WriteToFileName);
                                    AddToStatistics(Statistics, baseSyncConfig.SyncType.ToString(), "Filesize                         : " + fileSize.ToString("#,##0"));
                                }

                                uploadStream.Close();
                                uploadStream.Dispose();
                                AddToStatistics(Statistics, baseSyncConfig.SyncType.ToString(), "Finishing-Time-Stamp             : " + DateTime.Now.ToLongDateString() + "  -  " + DateTime.Now.ToLongTimeString());
                            }
                            else
                            {
                                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "No Data to upload [STREAM.LENGTH:0]", Logger.LogLevel.INFO, Logger.LogType.FILELOG);
                            }
                        }
                        else
                        {
                            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "No Data to upload [STREAM:NULL]", Logger.LogLevel.INFO, Logger.LogType.FILELOG);
                        }

                        // Report mail only for POSITIVE or BOTH feedback and only when something
                        // was added to Statistics during this batch.
                        if (DirSyncConfig.EMailFeedback.Type == Config.MailFeedback.FeedbackType.POSITIVE || DirSyncConfig.EMailFeedback.Type == Config.MailFeedback.FeedbackType.BOTH)
                        {
                            if (Statistics.Count > 0)
                            {
                                string emailBody = "";
                                string emailSubject = "Dravotec DirSync Report";
                                // Each key becomes a heading underlined with dashes of its length,
                                // followed by the lines collected under it.
                                for (int i = 0; i < Statistics.Count; i++)
                                {
                                    emailBody = emailBody + Statistics.Keys[i] + Environment.NewLine;
                                    emailBody = emailBody + new string('-', Statistics.Keys[i].Length) + Environment.NewLine;
                                    emailBody = emailBody + Statistics.Values[i] + Environment.NewLine + Environment.NewLine;
                                }
                                if (faxInboundResult != null && faxInboundResult.HasErrors)
                                {
                                    emailBody += string.Format("{0}{0}ErrorMessages while collecting data:{0}{0}{1}", Environment.NewLine, faxInboundResult.ErrorMessage);
                                }
                                // Both false means the redundancy check found the data unchanged.
                                if (!upload && !expired)
                                {
                                    emailBody = emailBody + "No data uploaded due to equal data content!" + Environment.NewLine;
                                }
                                global::CalvoTor.Mail.MailTools.SendServiceMail(DirSyncConfig, emailSubject, emailBody);
                            }
                        }
                    }

                    // Runs whether or not the batch read succeeded, so every batch starts with
                    // empty collections.
                    for (int i = 0; i < syncEntries.Count; i++)
                    {
                        syncEntries[i].Dispose();
                    }
                    syncEntries.Clear();
                    userSorter.Clear();
                    groupSorter.Clear();
                    mailAddressSorter.Clear();
                    domains.Clear();
                    p13nIndex.Clear();
                    ucfgIndex.Clear();
                    if (uploadLines != null)
                    {
                        uploadLines.Clear();
                    }
                }

                // Set from outside this class; the flag is cleared here after the re-read.
                if (CalvoTor.ForceConfigReRead)
                {
                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Re-read Configuration file", Logger.LogLevel.INFO, Logger.LogType.FILELOG);
                    // New settings apply from the next pass; the log paths and data path options
                    // are refreshed by SetDefaultValues.
                    DirSyncConfig.Read();
                    SetDefaultValues();
                    CustomEMailValidationRegexPattern = FileTools.FileToString(CalvoTor.ApplicationRootPath + "\\EMailValidationRegex.txt").Trim();
                    CalvoTor.ForceConfigReRead = false;
                }

                // Called on every pass; DeleteOldFiles returns at once when the folder is missing
                // or the age is 0 or less.
                DeleteOldFiles(GetDataPath("\\Logs"), DirSyncConfig.Options.LogRotationDays);
                DeleteOldFiles(GetDataPath("\\Archive"), DirSyncConfig.Options.FileArchivingDays);
                // Fixed pause between passes; due configs are found again on the next call to
                // GetNextSyncEntry.
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Pushes data path and log level options into CalvoTor and the logger; GetDataPath depends
        /// on the two path values, so this must run after every config read.
        /// </summary>
        private static void SetDefaultValues()
        {
            CalvoTor.CustomDataPath = DirSyncConfig.Options.CustomDataPath;
            CalvoTor.UseApplicationDataPath = DirSyncConfig.Options.UseApplicationDataPath;
            CalvoTor.DirSyncLogger.SetDefaultPath();
            CalvoTor.DirSyncLogger.SetDefaultFile();
            // Configured levels are cast straight onto Logger.LogLevel, so they must use that
            // enum's numbers.
            CalvoTor.DirSyncLogger.ApplicationLogLevel = (Logger.LogLevel)DirSyncConfig.Options.ApplicationLogLevel;
            CalvoTor.DirSyncLogger.EventLogLevel = (Logger.LogLevel)DirSyncConfig.Options.EventLogLevel;
            CalvoTor.DirSyncLogger.LogIt(null, string.Format("LogOptions [LOGPATH:{0}] [APPLICATIONLOGLEVEL:{1}] [EVENTLOGLEVEL:{2}]",
                CalvoTor.DirSyncLogger.LogFilePath,
                CalvoTor.DirSyncLogger.ApplicationLogLevel,
                CalvoTor.DirSyncLogger.EventLogLevel), Logger.LogLevel.INFO, Logger.LogType.EVENTLOG);
        }

        /// <summary>
        /// Decides one user's permission from the group table of the config's directory request.
        /// Without a request or a group table every user is ALLOWED. Otherwise groups are tried in
        /// table order; the first whose member set, expanded through nested groups when
        /// RecursiveGroupLookup is on, contains the user decides, and its value is copied onto the
        /// user. A user missing from UserSorter, or in no listed group, gets the table's
        /// DefaultPermission; a blank DN gives NOMATCH.
        /// </summary>
        private static FilterResult CheckGroupPermission(int SyncConfigId, ref List<DravotecActiveDirectoryItem> SyncEntries, SortedList<string, int> UserSorter, SortedList<string, int> GroupSorter, string UserDN)
        {
            FilterResult result = FilterResult.ALLOWED;
            int requestIndex = DirSyncConfig.FindDirectoryRequest(DirSyncConfig.SyncConfigs[SyncConfigId].DirectoryRequestName);
            if (requestIndex == -1)
            {
                return result;
            }

            int groupTableIndex = DirSyncConfig.FindGroupTable(DirSyncConfig.DirectoryRequests[requestIndex].GroupFilterName);
            if (groupTableIndex == -1)
            {
                return result;
            }

            // From here on an unmatched user falls back to the table's default rather than
            // ALLOWED.
            result = FilterResult.NOMATCH;
            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "CheckGroupPermission: GroupId " + groupTableIndex.ToString() + " / RequestId " + requestIndex.ToString(), Logger.LogLevel.TRACE, Logger.LogType.FILELOG);

            if (string.IsNullOrWhiteSpace(UserDN))
            {
                return result;
            }

            // UserSorter is keyed by the DN exactly as read, so this lookup is case-sensitive,
            // unlike the lower-cased GroupSorter keys.
            if (!UserSorter.ContainsKey(UserDN))
            {
                return (FilterResult)DirSyncConfig.GroupTables[groupTableIndex].DefaultPermission;
            }

            int userIndex = UserSorter[UserDN];
            if (userIndex < 0)
            {
                return (FilterResult)DirSyncConfig.GroupTables[groupTableIndex].DefaultPermission;
            }

            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "searching for user: " + UserDN + "  " + userIndex.ToString(), Logger.LogLevel.TRACE, Logger.LogType.FILELOG);

            for (int i = 0; i < DirSyncConfig.GroupTables[groupTableIndex].Groups.Length; i++)
            {
                Config.Group group = DirSyncConfig.GroupTables[groupTableIndex].Groups[i];
                // Rebuilt for each table entry; it holds the lower-cased DNs of the group and,
                // with recursion, of every nested group reachable from it.
                ArrayList groupList = new ArrayList();
                if (group != null && !string.IsNullOrWhiteSpace(group.GroupDN))
                {
                    GetGroupEntries(groupList, group.GroupDN, ref SyncEntries, GroupSorter, group.RecursiveGroupLookup);
                    for (int j = 0; j < groupList.Count; j++)
                    {
                        // Only groups indexed in this batch can match; a configured group DN that
                        // the search did not return is ignored.
                        if (GroupSorter.ContainsKey((string)groupList[j]))
                        {
                            int groupIndex = GroupSorter[(string)groupList[j]];
                            if (groupIndex >= 0)
                            {
                                DravotecActiveDirectoryItem groupItem = SyncEntries[groupIndex];
                                // Member lists were converted by ConvertToCanonicalName when read,
                                // and are compared here with the user's DN as given.
                                if (groupItem.GroupMembers.Contains(UserDN))
                                {
                                    // Written back through the index so the shared list carries
                                    // the group value; the first matching group both sets the
                                    // field and decides the permission.
                                    SyncEntries[userIndex] = SetGroupFieldValue(SyncEntries[userIndex], group);
                                    return (FilterResult)group.Permission;
                                }
                            }
                        }
                    }
                }
            }

            // Reached only when no group contained the user.
            if (result == FilterResult.NOMATCH)
            {
                result = (FilterResult)DirSyncConfig.GroupTables[groupTableIndex].DefaultPermission;
            }
            return result;
        }

        /// <summary>
        /// Copies the group's configured value into the field chosen by group.Type; an empty value
        /// changes nothing, and neither does a RESOLUTION value that is not an enum name.
        /// </summary>
        private static DravotecActiveDirectoryItem SetGroupFieldValue(DravotecActiveDirectoryItem DirectoryItem, Config.Group group)
        {
            // Trims the config object's Value in place, so the shared Config.Group changes for
            // every later call too.
            group.Value = group.Value.Trim();
            if (string.IsNullOrWhiteSpace(group.Value))
            {
                return DirectoryItem;
            }

            switch (group.Type)
            {
                case Config.FieldMapping.FieldType.PROFILE:
                    DirectoryItem.ProfileName = group.Value;
                    break;

                case Config.FieldMapping.FieldType.BILLINGCODE:
                    DirectoryItem.BillingCode = group.Value;
                    break;

                case Config.FieldMapping.FieldType.CSID:
                    DirectoryItem.SMSOrFaxCSID = group.Value;
                    break;

                case Config.FieldMapping.FieldType.HEADER:
                    DirectoryItem.Header = group.Value;
                    break;

                case Config.FieldMapping.FieldType.RESOLUTION:
                    DravotecActiveDirectoryItem.FaxDocumentResolution resolution;
                    if (Enum.TryParse(group.Value, out resolution))
                    {
                        DirectoryItem.Resolution = resolution;
                    }
                    break;

                case Config.FieldMapping.FieldType.BLACKLIST:
                    // Text not recognised by GetBoolean leaves the flag false.
                    DirectoryItem.Blacklist = GetBoolean(group.Value, false);
                    break;

                case Config.FieldMapping.FieldType.REPLYTO:
                    DirectoryItem.ReplyTo = group.Value;
                    break;

                case Config.FieldMapping.FieldType.REPLYCC:
                    DirectoryItem.ReplyCC = group.Value;
                    break;

                case Config.FieldMapping.FieldType.ERRORTO:
                    DirectoryItem.ErrorTo = group.Value;
                    break;

                case Config.FieldMapping.FieldType.LANGUAGE:
                    DirectoryItem.Language = group.Value;
                    break;

                case Config.FieldMapping.FieldType.ONLYATTACHMENTS:
                    DirectoryItem.OnlyAttachments = GetBoolean(group.Value, false);
                    break;

                case Config.FieldMapping.FieldType.CLIENTNAME:
                    DirectoryItem.ClientName = group.Value;
                    break;

                case Config.FieldMapping.FieldType.TEMPLATENAME:
                    DirectoryItem.TemplateName = group.Value;
                    break;
            }

            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "setting attribute type: " + group.Type.ToString() + " = " + group.Value, Logger.LogLevel.TRACE, Logger.LogType.FILELOG);
            return DirectoryItem;
        }

        /// <summary>
        /// Called after all objects of a config are read and digest mapping is done, since group
        /// expansion needs every group entry indexed. It loops over every entry collected so far in
        /// the batch, not only this config's, and can only switch entries off: entries already
        /// deactivated are skipped, DENIED deactivates, every other result leaves the entry active.
        /// </summary>
        private static void CheckUserGroupPermission(int SyncConfigId, ref List<DravotecActiveDirectoryItem> SyncEntries, SortedList<string, int> UserSorter, SortedList<string, int> GroupSorter)
        {
            for (int i = 0; i < SyncEntries.Count; i++)
            {
                if (SyncEntries[i].IsDeactivated)
                {
                    continue;
                }

                FilterResult permission = CheckGroupPermission(SyncConfigId, ref SyncEntries, UserSorter, GroupSorter, SyncEntries[i].DistinguishedName);
                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Checked UserGroupPermissions for User: " + SyncEntries[i].DistinguishedName + " / " + permission.ToString(), Logger.LogLevel.TRACE, Logger.LogType.FILELOG);
                if (permission == FilterResult.ALLOWED || permission == FilterResult.NOMATCH)
                {
                    SyncEntries[i].IsDeactivated = false;
                }
                else if (permission == FilterResult.DENIED)
                {
                    SyncEntries[i].IsDeactivated = true;
                }
                else
                {
                    SyncEntries[i].IsDeactivated = false;
                }
            }
        }

        /// <summary>
        /// Depth-first collection of group DNs into GroupList, which doubles as the visited set so
        /// cyclic nesting ends. Names are lower-cased to match GroupSorter keys; members that are
        /// not indexed groups, such as users, are ignored. Example: if A contains B and B contains
        /// A, starting at A adds 'a', then 'b', then stops when it meets 'a' again.
        /// </summary>
        private static void GetGroupEntries(ArrayList GroupList, string GroupName, ref List<DravotecActiveDirectoryItem> SyncEntries, SortedList<string, int> GroupSorter, bool RecursiveLookup)
        {
            if (GroupList.Contains(GroupName.ToLower()))
            {
                return;
            }

            if (!GroupSorter.ContainsKey(GroupName.ToLower()))
            {
                return;
            }

            int groupIndex = GroupSorter[GroupName.ToLower()];
            if (groupIndex == -1)
            {
                return;
            }

            DravotecActiveDirectoryItem groupItem = SyncEntries[groupIndex];
            if (!groupItem.IsGroup)
            {
                return;
            }

            GroupList.Add(GroupName.ToLower());
            // Without recursion only the named group itself is collected.
            if (!RecursiveLookup)
            {
                return;
            }

            for (int i = 0; i < groupItem.GroupMembers.Count; i++)
            {
                GetGroupEntries(GroupList, (string)groupItem.GroupMembers[i], ref SyncEntries, GroupSorter, RecursiveLookup);
            }
        }

        /// <summary>
        /// Reads every object matching one sync config's directory request and appends it to
        /// SyncEntries, filling the sorters, domain list and P13N and UCFG indexes shared by the
        /// batch. Returns false when the request or mapping is missing, the search cannot be set up
        /// or run, or any object fails to convert, and the caller then stops reading the rest of
        /// the batch. Objects denied by trailing filters are not added at all, while failed account
        /// checks and group permissions keep the entry but mark it deactivated.
        /// </summary>
        private static bool GetDirSyncEntries(int SyncConfigId, ref List<DravotecActiveDirectoryItem> SyncEntries, ArrayList Domains, ArrayList P13NIndex, ArrayList UCFGIndex, SortedList<string, int> UserSorter, SortedList<string, int> GroupSorter, SortedList<string, int> MailAddressSorter)
        {
            int requestIndex = DirSyncConfig.FindDirectoryRequest(DirSyncConfig.SyncConfigs[SyncConfigId].DirectoryRequestName);
            int mappingIndex = DirSyncConfig.FindMapping(DirSyncConfig.SyncConfigs[SyncConfigId].MappingName);

            if (requestIndex == -1 || mappingIndex == -1)
            {
                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, string.Format("DirectoryRequest or Mapping not found [REQUEST:{0}] [MAPPING:{1}]", requestIndex, mappingIndex), Logger.LogLevel.WARN, Logger.LogType.FILELOG);
                return false;
            }

            // Without a server entry no DirectoryEntry is built, so the searcher runs against the
            // default domain of the current process, with a page size of 1000.
            int serverIndex = DirSyncConfig.FindServer(DirSyncConfig.SyncConfigs[SyncConfigId].ServerName);
            DirectoryEntry directoryEntry = null;
            string[] propertiesToRead = GetPropertiesToRead(DirSyncConfig.SyncConfigs[SyncConfigId], DirSyncConfig.DirectoryRequests[requestIndex]);

            if (serverIndex > -1)
            {
                string protocol = "";
                string server = "";
                string username = "";
                string password = "";
                int port = 0;
                int credentialIndex = DirSyncConfig.FindCredential(DirSyncConfig.Servers[serverIndex].CredentialName);

                // A server entry's own address wins; the credential's address is used only when
                // this one is blank.
                if (!string.IsNullOrWhiteSpace(DirSyncConfig.Servers[serverIndex].ServerAddress))
                {
                    server = DirSyncConfig.Servers[serverIndex].ServerAddress;
                    port = DirSyncConfig.Servers[serverIndex].Port;
                }

                if (credentialIndex > -1)
                {
                    // A credential counts only if it holds a password, a user id or an address;
                    // otherwise the connection uses no explicit user.
                    if (!string.IsNullOrWhiteSpace(DirSyncConfig.Credentials[credentialIndex].Password) ||
                        !string.IsNullOrWhiteSpace(DirSyncConfig.Credentials[credentialIndex].UserId) ||
                        !string.IsNullOrWhiteSpace(DirSyncConfig.Credentials[credentialIndex].ServerAddress))
                    {
                        if (!string.IsNullOrWhiteSpace(DirSyncConfig.Credentials[credentialIndex].ServerAddress) && string.IsNullOrWhiteSpace(server))
                        {
                            server = DirSyncConfig.Credentials[credentialIndex].ServerAddress;
                            port = DirSyncConfig.Credentials[credentialIndex].Port;
                        }

                        username = DirSyncConfig.Credentials[credentialIndex].UserId;
                        // The stored password is decrypted only for the bind and never logged; the
                        // trace line below lists path, host and user only.
                        password = EncryptionHelper.DecryptString(DirSyncConfig.Credentials[credentialIndex].Password);

                        // The port is appended only inside this branch, so without a qualifying
                        // credential the address is used exactly as configured.
                        if (port > 0)
                        {
                            server += ":" + port.ToString();
                        }

                        CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "AD-Server Used Credentials: " + DirSyncConfig.Servers[serverIndex].CredentialName, Logger.LogLevel.DEBUG, Logger.LogType.FILELOG);
                        CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "AD-Server Connect to Server: " + server, Logger.LogLevel.DEBUG, Logger.LogType.FILELOG);
                    }
                }

                // Other path types leave the protocol empty and the path is used without a scheme.
                switch (DirSyncConfig.DirectoryRequests[requestIndex].Path)
                {
                    case Config.DirectoryRequest.PathType.LDAP:
                        protocol = "LDAP://";
                        break;
                    case Config.DirectoryRequest.PathType.GC:
                        protocol = "GC://";
                        break;
                }

                // use default base DN of domain or supplied information
                if (server.Trim().Length == 0)
                {
                    // With no address at all, the default naming context read from RootDSE becomes
                    // the path, so the search starts at the domain root.
                    using (DirectoryEntry entry = new DirectoryEntry("LDAP://RootDSE"))
                    {
                        server = entry.Properties["defaultNamingContext"].Value.ToString();
                    }
                }

                // A blank user or password binds with the identity of the running process.
                if (username.Trim().Length == 0 || password.Trim().Length == 0)
                {
                    directoryEntry = new DirectoryEntry(protocol + server);
                }
                else
                {
                    directoryEntry = new DirectoryEntry(protocol + server, username, password);
                }

                // Non-default types are cast directly onto AuthenticationTypes, so the config
                // values must match that enum's numbers.
                if (DirSyncConfig.Servers[serverIndex].AuthType != Config.Server.AuthenticationType.DEFAULT)
                {
                    directoryEntry.AuthenticationType = (System.DirectoryServices.AuthenticationTypes)DirSyncConfig.Servers[serverIndex].AuthType;
                }

                // ENCRYPTION additionally requests Secure authentication on top of the cast value.
                if (DirSyncConfig.Servers[serverIndex].AuthType == Config.Server.AuthenticationType.ENCRYPTION)
                {
                    directoryEntry.AuthenticationType |= System.DirectoryServices.AuthenticationTypes.Secure;
                }

                // log some information for debugging purposes
                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "AuthenticationType: " + directoryEntry.AuthenticationType.ToString() + " (" + DirSyncConfig.Servers[serverIndex].AuthType.ToString() + ")", Logger.LogLevel.DEBUG, Logger.LogType.FILELOG);
                string traceInfo = "Path=\"" + protocol + "\",";
                traceInfo += " Host=\"" + server + "\",";
                traceInfo += " User=\"" + username + "\"";
                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "trying to connect with the following information: {" + traceInfo + "}", Logger.LogLevel.DEBUG, Logger.LogType.FILELOG);
            }

            using (DirectorySearcher directorySearcher = new DirectorySearcher(directoryEntry))
            {
                #region ldap filter setup
                // Errors while setting filter, paging or attributes end this read with false.
                try
                {
                    directorySearcher.Filter = DirSyncConfig.DirectoryRequests[requestIndex].SearchFilter;
                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Searchfilter: " + directorySearcher.Filter, Logger.LogLevel.DEBUG, Logger.LogType.FILELOG);

                    if (serverIndex > -1)
                    {
                        // A page size of 0 in the config keeps the searcher's default, which does
                        // not page results.
                        if (DirSyncConfig.Servers[serverIndex].PageSize > 0)
                        {
                            directorySearcher.PageSize = DirSyncConfig.Servers[serverIndex].PageSize;
                        }
                    }
                    else
                    {
                        directorySearcher.PageSize = 1000;
                    }

                    // Only the attributes from GetPropertiesToRead are loaded; anything else read
                    // later from the result comes back empty.
                    for (int i = 0; i < propertiesToRead.Length; i++)
                    {
                        directorySearcher.PropertiesToLoad.Add(propertiesToRead[i]);
                    }

                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, string.Format("Searchlimits: [PAGESIZE={0}] [SIZELIMIT={1}] [SCOPE={2}]",
                        directorySearcher.PageSize, directorySearcher.SizeLimit, directorySearcher.SearchScope), Logger.LogLevel.DEBUG, Logger.LogType.FILELOG);
                }
                catch (Exception ex)
                {
                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Error while configuring Directory-Request: " + Environment.NewLine +
                        "{" + Environment.NewLine + ex.ToString() + Environment.NewLine + "}", Logger.LogLevel.WARN, Logger.LogType.BOTH);
                    return false;
                }
                #endregion

                //Get all records from AD as DirectoryEntry
                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "TraceMark [BEFORE:FindingAllDirectoryEntries]", Logger.LogLevel.TRACE, Logger.LogType.FILELOG);

                SearchResultCollection searchResult = null;
                try
                {
                    if (directorySearcher != null)
                    {
                        // FindAll returns every match at once; the catches below close the entry
                        // and end the read on any failure.
                        searchResult = directorySearcher.FindAll();
                    }
                    else
                    {
                        CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "ActiveDirectorySearcher is NULL ", Logger.LogLevel.WARN, Logger.LogType.FILELOG);
                        return false;
                    }

                    if (searchResult == null)
                    {
                        CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Searchresult is NULL ", Logger.LogLevel.WARN, Logger.LogType.FILELOG);
                        return false;
                    }

                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Searchresults: " + searchResult.Count.ToString(), Logger.LogLevel.DEBUG, Logger.LogType.FILELOG);
                }
                catch (System.InvalidOperationException x)
                {
                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Invalid Operation: " + Environment.NewLine +
                        "{" + Environment.NewLine + x.ToString() + Environment.NewLine + "}", Logger.LogLevel.WARN, Logger.LogType.BOTH);
                    directoryEntry?.Close();
                    return false;
                }
                catch (System.NotSupportedException x)
                {
                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Not supported Exception: " + Environment.NewLine +
                        "{" + Environment.NewLine + x.ToString() + Environment.NewLine + "}", Logger.LogLevel.WARN, Logger.LogType.BOTH);
                    directoryEntry?.Close();
                    return false;
                }
                catch (System.ArgumentException x)
                {
                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Wrong Arguments: " + Environment.NewLine +
                        "{" + Environment.NewLine + x.ToString() + Environment.NewLine + "}", Logger.LogLevel.WARN, Logger.LogType.BOTH);
                    directoryEntry?.Close();
                    return false;
                }
                catch (Exception x)
                {
                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Can't read ActiveDirectory: " + Environment.NewLine +
                        "{" + Environment.NewLine + x.ToString() + Environment.NewLine + "}", Logger.LogLevel.WARN, Logger.LogType.BOTH);
                    directoryEntry?.Close();
                    return false;
                }

                if (DirSyncConfig.SyncConfigs[SyncConfigId].DisableDigestMapping)
                {
                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Note: Digest-mapping is disabled!", Logger.LogLevel.DEBUG, Logger.LogType.FILELOG);
                }

                // Collects attribute names and values only when advanced trace logs are on, for
                // the ActiveDirectoryProperties trace file.
                ArrayList activeDirectoryProperties = new ArrayList();

                #region Analyse DirectoryEntries
                try
                {
                    foreach (SearchResult searchResultItem in searchResult)
                    {
                        DravotecActiveDirectoryItem activeDirectoryItem = new DravotecActiveDirectoryItem();
                        activeDirectoryItem.DistinguishedName = GetPropertyString(searchResultItem, "distinguishedName");
                        CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "DistinguishedName: " + activeDirectoryItem.DistinguishedName, Logger.LogLevel.TRACE, Logger.LogType.FILELOG);

                        activeDirectoryItem.DisableDigestMapping = DirSyncConfig.SyncConfigs[SyncConfigId].DisableDigestMapping;

                        // A failed account check keeps the object in the list but marks it
                        // deactivated, so builders skip it while it can still serve as a group or
                        // manager.
                        if (!CheckADAccount(searchResultItem, DirSyncConfig.DirectoryRequests[requestIndex]))
                        {
                            activeDirectoryItem.IsDeactivated = true;
                        }

                        // A DENIED object is dropped entirely: no entry, no sorter index, and it
                        // cannot act as a group or manager.
                        if (ProcessTrailingFilters(DirSyncConfig.SyncConfigs[SyncConfigId], searchResultItem) != FilterResult.DENIED)
                        {
                            for (int i = 0; i < DirSyncConfig.Mappings[mappingIndex].FieldMappings.Length; i++)
                            {
                                Config.FieldMapping fieldMapEntry = DirSyncConfig.Mappings[mappingIndex].FieldMappings[i];
                                if (fieldMapEntry.Active)
                                {
                                    // A mapped attribute that is absent gives an empty collection,
                                    // which routes to the overload that feeds the mapping's
                                    // default value.
                                    ResultPropertyValueCollection searchResultPropertyValueCollection = searchResultItem.Properties[fieldMapEntry.DataSourceFieldName];
                                    if (DirSyncConfig.Options.AdvancedTraceLogs)
                                    {
                                        activeDirectoryProperties.Add(fieldMapEntry.DataSourceFieldName);
                                    }

                                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "IN FieldType: " + fieldMapEntry.Type.ToString() + " [ACTIVE=" + fieldMapEntry.Active.ToString()
                                        + "] [PROPERTY-COUNT=" + searchResultPropertyValueCollection.Count + "] [SOURCE:" + fieldMapEntry.DataSourceFieldName + "]", Logger.LogLevel.TRACE, Logger.LogType.FILELOG);

                                    if (searchResultPropertyValueCollection.Count > 0)
                                    {
                                        // Every value of a multi-valued attribute goes through the
                                        // mapping in turn, so fields set by plain assignment keep
                                        // the last value, while SetFirstOrLastMatch fields and the
                                        // address lists can keep earlier ones.
                                        for (int j = 0; j < searchResultPropertyValueCollection.Count; j++)
                                        {
                                            string resultString = searchResultPropertyValueCollection[j].ToString();
                                            GetAttributeContent(Domains, activeDirectoryItem, fieldMapEntry, resultString, P13NIndex, UCFGIndex);
                                            if (DirSyncConfig.Options.AdvancedTraceLogs)
                                            {
                                                activeDirectoryProperties.Add("\t" + resultString);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        GetAttributeContent(Domains, activeDirectoryItem, fieldMapEntry, P13NIndex, UCFGIndex);
                                    }

                                    activeDirectoryItem.AddDelimiter(fieldMapEntry.Type, fieldMapEntry.Delimiter);
                                }
                            }
                            if (DirSyncConfig.Options.AdvancedTraceLogs)
                            {
                                if (!string.IsNullOrWhiteSpace(activeDirectoryItem.DistinguishedName))
                                {
                                    activeDirectoryProperties.Add("\tdistinguishedName\t" + activeDirectoryItem.DistinguishedName);
                                }
                            }

                            ResultPropertyValueCollection objectClassesCollection = searchResultItem.Properties["objectClass"];
                            activeDirectoryItem.GetObjectClasses(objectClassesCollection);
                            // An object counts as a group when its object classes include 'group'
                            // or 'dominoGroup'.
                            activeDirectoryItem.IsGroup = activeDirectoryItem.ObjectClasses.Contains("group") || activeDirectoryItem.ObjectClasses.Contains("dominoGroup");

                            // With duplicates disallowed, the first object with a given primary
                            // address wins and later ones are dropped before reaching any sorter.
                            bool duplicateEMailAddressesAllowed = DuplicateEMailAddressesAllowed(SyncConfigId);
                            if (!duplicateEMailAddressesAllowed && !string.IsNullOrWhiteSpace(activeDirectoryItem.MailAddress) && MailAddressSorter.ContainsKey(activeDirectoryItem.MailAddress))
                            {
                                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Duplicate e-mail address detected, import skipped: " + activeDirectoryItem.MailAddress, Logger.LogLevel.TRACE, Logger.LogType.FILELOG);
                                continue;
                            }
                            SyncEntries.Add(activeDirectoryItem);
                            // Index of the entry just added; the sorters below store it as their
                            // value.
                            int currentIndex = SyncEntries.Count - 1;
                            if (!duplicateEMailAddressesAllowed && !string.IsNullOrWhiteSpace(activeDirectoryItem.MailAddress) && !MailAddressSorter.ContainsKey(activeDirectoryItem.MailAddress))
                            {
                                MailAddressSorter.Add(activeDirectoryItem.MailAddress, currentIndex);
                            }
                            if (!string.IsNullOrWhiteSpace(activeDirectoryItem.DistinguishedName))
                            {
                                // Users and groups are indexed only when digests or a group filter
                                // need them, so without either the sorters stay empty.
                                if (DirSyncConfig.DirectoryRequests[requestIndex].SendDigestToGroupManager || !string.IsNullOrWhiteSpace(DirSyncConfig.DirectoryRequests[requestIndex].GroupFilterName))
                                {
                                    if (activeDirectoryItem.IsGroup)
                                    {
                                        // Group keys are lower-cased, matching how GetGroupEntries
                                        // looks them up.
                                        if (!GroupSorter.ContainsKey(activeDirectoryItem.DistinguishedName.ToLower()))
                                        {
                                            GroupSorter.Add(activeDirectoryItem.DistinguishedName.ToLower(), currentIndex);
                                        }

                                        // The manager DN comes from managedBy unless the request
                                        // names another attribute.
                                        if (string.IsNullOrWhiteSpace(DirSyncConfig.DirectoryRequests[requestIndex].AlternativeManagedByDataSourceFieldName))
                                        {
                                            activeDirectoryItem.GroupManagerDN = GetPropertyString(searchResultItem, "managedBy");
                                        }
                                        else
                                        {
                                            activeDirectoryItem.GroupManagerDN = GetPropertyString(searchResultItem, DirSyncConfig.DirectoryRequests[requestIndex].AlternativeManagedByDataSourceFieldName);
                                        }

                                        if (!string.IsNullOrWhiteSpace(DirSyncConfig.DirectoryRequests[requestIndex].GroupFilterName))
                                        {
                                            string displayMembers = "";
                                            // Member lists are read only when a group filter
                                            // exists, since only CheckGroupPermission uses them.
                                            activeDirectoryItem.GroupMembers = GetPropertyStringArray(searchResultItem, "member");
                                            // With a group filter, groups are also added to
                                            // UserSorter, so a group can itself be matched as a
                                            // member of another group.
                                            if (!UserSorter.ContainsKey(activeDirectoryItem.DistinguishedName))
                                            {
                                                UserSorter.Add(activeDirectoryItem.DistinguishedName, currentIndex);
                                            }

                                            if (activeDirectoryItem.GroupMembers.Count > 0)
                                            {
                                                displayMembers = Environment.NewLine + "{" + Environment.NewLine;

                                                for (int v = 0; v < activeDirectoryItem.GroupMembers.Count; v++)
                                                {
                                                    displayMembers = displayMembers + "   [DN:" + activeDirectoryItem.GroupMembers[v]?.ToString() + "]";
                                                    // Members are replaced in place by their
                                                    // ConvertToCanonicalName form before
                                                    // CheckGroupPermission compares them with user DNs.
                                                    activeDirectoryItem.GroupMembers[v] = CommonFunctions.ConvertToCanonicalName((string)activeDirectoryItem.GroupMembers[v]);
                                                    displayMembers = displayMembers + "  [CN:" + activeDirectoryItem.GroupMembers[v].ToString() + "]" + Environment.NewLine;
                                                }
                                            }
                                            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Groupmembers of Group: " + activeDirectoryItem.DistinguishedName + " [MEMBERCOUNT=" + activeDirectoryItem.GroupMembers.Count.ToString() + "]" + displayMembers + "}", Logger.LogLevel.TRACE, Logger.LogType.FILELOG);
                                        }
                                    }
                                    else if (!UserSorter.ContainsKey(activeDirectoryItem.DistinguishedName))
                                    {
                                        UserSorter.Add(activeDirectoryItem.DistinguishedName, currentIndex);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception while converting any one object, such as Enum.Parse or
                    // Convert.ToInt32 rejecting a mapped value or an invalid trailing-filter
                    // pattern, abandons the whole read and returns false.
                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, string.Format("Exception during analysing directory objects: {0} {1} {0}{3}{0} {2}", Environment.NewLine, "{", "}", ex.Message), Logger.LogLevel.ERROR, Logger.LogType.FILELOG);
                    if (ex.InnerException != null)
                    {
                        CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, string.Format("Inner-Exception during analysing directory objects: {0} {1} {0}{3}{0} {2}", Environment.NewLine, "{", "}", ex.InnerException.Message), Logger.LogLevel.ERROR, Logger.LogType.FILELOG);
                    }
                    searchResult.Dispose();
                    directoryEntry?.Close();
                    return false;
                }
                #endregion

                //checking digest mapping
                if (DirSyncConfig.DirectoryRequests[requestIndex].SendDigestToGroupManager)
                {
                    // Each indexed group whose manager DN is itself an indexed entry gets that
                    // entry's primary address as digest recipient; managers outside the result set
                    // are ignored. The manager's domain joins the domain list, so a DOMAIN line is
                    // written for it.
                    for (int i = 0; i < GroupSorter.Count; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(GroupSorter.Keys[i]) && GroupSorter.Values[i] >= 0 && GroupSorter.Values[i] < SyncEntries.Count)
                        {
                            DravotecActiveDirectoryItem groupItem = SyncEntries[GroupSorter.Values[i]];
                            if (!string.IsNullOrWhiteSpace(groupItem.GroupManagerDN))
                            {
                                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "CheckingGroup: " + groupItem.DistinguishedName
                                    + " [PRIMARY=" + groupItem.MailAddress + "]"
                                    + " [MANAGEDBY=" + groupItem.GroupManagerDN + "]", Logger.LogLevel.TRACE, Logger.LogType.FILELOG);

                                if (UserSorter.ContainsKey(groupItem.GroupManagerDN))
                                {
                                    int userIndex = UserSorter[groupItem.GroupManagerDN];
                                    if (userIndex >= 0 && userIndex < SyncEntries.Count)
                                    {
                                        DravotecActiveDirectoryItem groupManager = SyncEntries[userIndex];
                                        CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "CorrespondingGroupManager Found: " + groupManager.DistinguishedName
                                            + " [PRIMARY=" + groupManager.MailAddress + "]"
                                            + " [ALIASES=" + groupManager.AliasAddresses.Count + "]", Logger.LogLevel.TRACE, Logger.LogType.FILELOG);
                                        groupItem.DigestRecipientAddress = groupManager.MailAddress;
                                        groupItem.SendDigestToGroupManager = true;
                                        AddDomain(groupItem.GetDomain(groupItem.DigestRecipientAddress), Domains);
                                        CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Setting digest recipient address: " + groupItem.DistinguishedName + " [MAILADDRESS=" + groupManager.MailAddress + "]", Logger.LogLevel.TRACE, Logger.LogType.FILELOG);
                                        // Written back by index so the builders see the digest
                                        // settings.
                                        SyncEntries[GroupSorter.Values[i]] = groupItem;
                                    }
                                }
                            }
                        }
                    }
                }

                //checking user group and domain permissions
                CheckUserGroupPermission(SyncConfigId, ref SyncEntries, UserSorter, GroupSorter);

                // Trace files are written only with advanced trace logs on; each helper returns at
                // once otherwise.
                LogArrayLists(DirSyncConfig.SyncConfigs[SyncConfigId], activeDirectoryProperties, "ActiveDirectoryProperties");
                LogSortedLists(DirSyncConfig.SyncConfigs[SyncConfigId], UserSorter, "SortedUsers");
                LogSortedLists(DirSyncConfig.SyncConfigs[SyncConfigId], GroupSorter, "SortedGroups");
                LogSortedLists(DirSyncConfig.SyncConfigs[SyncConfigId], MailAddressSorter, "SortedMailAddresses");

                //extinguish object connections
                try { searchResult.Dispose(); }
                catch (Exception ex)
                {
                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Invalid Operation _searchResult.Dispose(): " + Environment.NewLine +
                      "{" + Environment.NewLine + ex.ToString() + Environment.NewLine + "}", Logger.LogLevel.WARN, Logger.LogType.FILELOG);

                    if (ex.InnerException != null)
                    {
                        CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Invalid Operation InnerException _searchResult.Dispose(): " + Environment.NewLine +
                          "{" + Environment.NewLine + ex.InnerException.ToString() + Environment.NewLine + "}", Logger.LogLevel.WARN, Logger.LogType.FILELOG);
                    }
                }

                // Disposal failures are logged and ignored, so they never turn a completed read
                // into a failure.
                try
                {
                    directorySearcher.Dispose();
                }
                catch (Exception ex)
                {
                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Invalid Operation _directorySearcher.Dispose(): " + Environment.NewLine +
                      "{" + Environment.NewLine + ex.ToString() + Environment.NewLine + "}", Logger.LogLevel.WARN, Logger.LogType.FILELOG);

                    if (ex.InnerException != null)
                    {
                        CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Invalid Operation InnerException _directorySearcher.Dispose(): " + Environment.NewLine +
                            "{" + Environment.NewLine + ex.InnerException.ToString() + Environment.NewLine + "}", Logger.LogLevel.WARN, Logger.LogType.FILELOG);
                    }
                }

                try
                {
                    directoryEntry.Close();
                }
                catch (Exception ex)
                {
                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Invalid Operation _directoryEntry.Close(): " + Environment.NewLine +
                      "{" + Environment.NewLine + ex.ToString() + Environment.NewLine + "}", Logger.LogLevel.WARN, Logger.LogType.FILELOG);

                    if (ex.InnerException != null)
                    {
                        CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Invalid Operation InnerException _directoryEntry.Close(): " + Environment.NewLine +
                          "{" + Environment.NewLine + ex.InnerException.ToString() + Environment.NewLine + "}", Logger.LogLevel.WARN, Logger.LogType.FILELOG);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Used when the object lacks the attribute: the mapping's DefaultValue goes through the
        /// same extraction and conversion as real content.
        /// </summary>
        private static void GetAttributeContent(
            ArrayList Domains,
            DravotecActiveDirectoryItem activeDirectoryItem,
            Config.FieldMapping fieldMapEntry,
            ArrayList P13NIndex,
            ArrayList UCFGIndex
            )
        {
            GetAttributeContent(Domains, activeDirectoryItem, fieldMapEntry, fieldMapEntry.DefaultValue, P13NIndex, UCFGIndex);
        }

        /// <summary>
        /// Routes one attribute value, after GetContent extraction and conversion, into the item
        /// field chosen by the mapping type. Numeric and most enum fields use Convert.ToInt32 and
        /// Enum.Parse, which throw on text they cannot read, and that exception ends the whole
        /// GetDirSyncEntries call. Field types without a case here are ignored.
        /// </summary>
        private static void GetAttributeContent(
            ArrayList Domains,
            DravotecActiveDirectoryItem activeDirectoryItem,
            Config.FieldMapping fieldMapEntry,
            string propertyContent,
            ArrayList P13NIndex,
            ArrayList UCFGIndex
            )
        {
            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "IN Content: " + propertyContent + " / FieldType: " + fieldMapEntry.Type.ToString(), Logger.LogLevel.TRACE, Logger.LogType.FILELOG);

            switch (fieldMapEntry.Type)
            {
                case Config.FieldMapping.FieldType.PRIMARYADDRESS:
                    string mailAddress = GetContent(propertyContent, fieldMapEntry);
                    if (!string.IsNullOrWhiteSpace(mailAddress))
                    {
                        // AddMailAddress checks the address at the mapping's validation level; the
                        // item's MailAddress stays empty when it is rejected.
                        activeDirectoryItem.AddMailAddress(mailAddress, fieldMapEntry.EMailValidationLevel);

                        // An empty MailAddress after AddMailAddress means the value was rejected,
                        // which is logged as invalid.
                        if (string.IsNullOrWhiteSpace(activeDirectoryItem.MailAddress))
                        {
                            if (string.IsNullOrWhiteSpace(mailAddress))
                            {
                                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, string.Format("Empty e-mail-address: DN[{0}] CONTENT[{1}] FIELDTYPE[{2}]", activeDirectoryItem.DistinguishedName, propertyContent, fieldMapEntry.Type), Logger.LogLevel.WARN, Logger.LogType.FILELOG);
                            }
                            else
                            {
                                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, string.Format("Invalid e-mail-address: DN[{0}] CONTENT[{1}] FIELDTYPE[{2}]", activeDirectoryItem.DistinguishedName, propertyContent, fieldMapEntry.Type), Logger.LogLevel.INFO, Logger.LogType.FILELOG);
                            }
                        }

                        // The item's domain follows its primary address and is added to the
                        // batch's domain list.
                        activeDirectoryItem.Domain = activeDirectoryItem.GetDomain(activeDirectoryItem.MailAddress);
                        AddDomain(activeDirectoryItem.Domain, Domains);
                    }
                    break;

                case Config.FieldMapping.FieldType.ALIASADDRESS:
                    // AddAliasAddress returns the accepted alias, whose domain is added to the
                    // domain list; a blank domain is ignored by AddDomain.
                    string aliasAddress = activeDirectoryItem.AddAliasAddress(GetContent(propertyContent, fieldMapEntry), fieldMapEntry.EMailValidationLevel);
                    AddDomain(activeDirectoryItem.GetDomain(aliasAddress), Domains);
                    break;

                case Config.FieldMapping.FieldType.PROFILE:
                    activeDirectoryItem.ProfileName = GetContent(propertyContent, fieldMapEntry);
                    break;

                case Config.FieldMapping.FieldType.USERID:
                    activeDirectoryItem.UserId = GetContent(propertyContent, fieldMapEntry);
                    break;

                case Config.FieldMapping.FieldType.BILLINGCODE:
                    activeDirectoryItem.BillingCode = GetContent(propertyContent, fieldMapEntry);
                    break;

                case Config.FieldMapping.FieldType.CSID:
                    // With several attribute values, the mapping's content type decides whether
                    // the first or last non-blank CSID wins.
                    activeDirectoryItem.SMSOrFaxCSID = SetFirstOrLastMatch(activeDirectoryItem.SMSOrFaxCSID, GetContent(propertyContent, fieldMapEntry), fieldMapEntry);
                    break;

                case Config.FieldMapping.FieldType.HEADER:
                    activeDirectoryItem.Header = GetContent(propertyContent, fieldMapEntry);
                    break;

                case Config.FieldMapping.FieldType.BUSYRETRIES:
                    activeDirectoryItem.BusyRetries = Convert.ToInt32(GetContent(propertyContent, fieldMapEntry));
                    break;

                case Config.FieldMapping.FieldType.ERRORRETRIES:
                    activeDirectoryItem.ErrorRetries = Convert.ToInt32(GetContent(propertyContent, fieldMapEntry));
                    break;

                case Config.FieldMapping.FieldType.RESOLUTION:
                    // Enum.Parse is case-sensitive here, so the converted text must equal a member
                    // name or the read fails.
                    activeDirectoryItem.Resolution = (DravotecActiveDirectoryItem.FaxDocumentResolution)Enum.Parse(typeof(DravotecActiveDirectoryItem.FaxDocumentResolution), GetContent(propertyContent, fieldMapEntry));
                    break;

                case Config.FieldMapping.FieldType.BLACKLIST:
                    activeDirectoryItem.Blacklist = GetBoolean(GetContent(propertyContent, fieldMapEntry), false);
                    break;

                case Config.FieldMapping.FieldType.DEFAULTCOUNTRYCODE:
                    activeDirectoryItem.DefaultCountryCode = SetFirstOrLastMatch(activeDirectoryItem.DefaultCountryCode, GetContent(propertyContent, fieldMapEntry), fieldMapEntry);
                    break;

                case Config.FieldMapping.FieldType.DEFAULTAREACODE:
                    activeDirectoryItem.DefaultAreaCode = SetFirstOrLastMatch(activeDirectoryItem.DefaultAreaCode, GetContent(propertyContent, fieldMapEntry), fieldMapEntry);
                    break;

                case Config.FieldMapping.FieldType.REPLYTO:
                    activeDirectoryItem.ReplyTo = GetContent(propertyContent, fieldMapEntry);
                    break;

                case Config.FieldMapping.FieldType.REPLYCC:
                    activeDirectoryItem.ReplyCC = GetContent(propertyContent, fieldMapEntry);
                    break;

                case Config.FieldMapping.FieldType.ERRORTO:
                    activeDirectoryItem.ErrorTo = GetContent(propertyContent, fieldMapEntry);
                    break;

                case Config.FieldMapping.FieldType.LANGUAGE:
                    activeDirectoryItem.Language = GetContent(propertyContent, fieldMapEntry);
                    break;

                case Config.FieldMapping.FieldType.REPLYFORMAT:
                    activeDirectoryItem.ReplyFormat = (DravotecActiveDirectoryItem.StatusReplyFormat)Enum.Parse(typeof(DravotecActiveDirectoryItem.StatusReplyFormat), GetContent(propertyContent, fieldMapEntry));
                    break;

                case Config.FieldMapping.FieldType.REPLYSTATUSSORTING:
                    activeDirectoryItem.ReplyStatusSorting = (DravotecActiveDirectoryItem.FaxReplyStatusSort)Enum.Parse(typeof(DravotecActiveDirectoryItem.FaxReplyStatusSort), GetContent(propertyContent, fieldMapEntry));
                    break;

                case Config.FieldMapping.FieldType.ONLYATTACHMENTS:
                    activeDirectoryItem.OnlyAttachments = GetBoolean(GetContent(propertyContent, fieldMapEntry), false);
                    break;

                case Config.FieldMapping.FieldType.ATTACHTIFTOREPORT:
                    activeDirectoryItem.AttachTifToReport = GetBoolean(GetContent(propertyContent, fieldMapEntry), false);
                    break;

                case Config.FieldMapping.FieldType.ATTACHERRORTIFTOREPORT:
                    activeDirectoryItem.AttachTifToReportOnlyIfError = GetBoolean(GetContent(propertyContent, fieldMapEntry), false);
                    break;

                case Config.FieldMapping.FieldType.ADDPLUSPREFIXTOFAXNO:
                    activeDirectoryItem.AddPlusPrefixToFaxNumber = GetBoolean(GetContent(propertyContent, fieldMapEntry), false);
                    break;

                case Config.FieldMapping.FieldType.CLIENTNAME:
                    activeDirectoryItem.ClientName = GetContent(propertyContent, fieldMapEntry);
                    break;

                case Config.FieldMapping.FieldType.TEMPLATENAME:
                    activeDirectoryItem.TemplateName = GetContent(propertyContent, fieldMapEntry);
                    break;

                case Config.FieldMapping.FieldType.DATEFORMAT:
                    activeDirectoryItem.DateFormat = GetContent(propertyContent, fieldMapEntry);
                    break;

                case Config.FieldMapping.FieldType.TIMEFORMAT:
                    activeDirectoryItem.TimeFormat = GetContent(propertyContent, fieldMapEntry);
                    break;

                case Config.FieldMapping.FieldType.TIMEZONE:
                    activeDirectoryItem.TimeZone = GetContent(propertyContent, fieldMapEntry);
                    break;

                case Config.FieldMapping.FieldType.P13N:
                    AddItemElement(fieldMapEntry, GetContent(propertyContent, fieldMapEntry), activeDirectoryItem, P13NIndex);
                    break;

                case Config.FieldMapping.FieldType.UCFG:
                    AddItemElement(fieldMapEntry, GetContent(propertyContent, fieldMapEntry), activeDirectoryItem, UCFGIndex);
                    break;

                case Config.FieldMapping.FieldType.BLOCKNAME:
                    activeDirectoryItem.BlockName = SetFirstOrLastMatch(activeDirectoryItem.BlockName, GetContent(propertyContent, fieldMapEntry), fieldMapEntry);
                    break;

                case Config.FieldMapping.FieldType.USERNUMBER:
                    activeDirectoryItem.UserNumber = SetFirstOrLastMatch(activeDirectoryItem.UserNumber, GetContent(propertyContent, fieldMapEntry), fieldMapEntry);
                    break;

                case Config.FieldMapping.FieldType.EXTENSION:
                    activeDirectoryItem.Extension = SetFirstOrLastMatch(activeDirectoryItem.Extension, GetContent(propertyContent, fieldMapEntry), fieldMapEntry);
                    break;

                case Config.FieldMapping.FieldType.DOCUMENTFORMAT:
                    activeDirectoryItem.DocumentFormat = (DravotecActiveDirectoryItem.DestinationDocumentFormat)Enum.Parse(typeof(DravotecActiveDirectoryItem.DestinationDocumentFormat), GetContent(propertyContent, fieldMapEntry));
                    break;

                case Config.FieldMapping.FieldType.ACTIVE:
                    // Unlike the other flags, an unrecognised value leaves the entry active.
                    activeDirectoryItem.Active = GetBoolean(GetContent(propertyContent, fieldMapEntry), true);
                    break;

                case Config.FieldMapping.FieldType.COMMENT:
                    activeDirectoryItem.Comment = GetContent(propertyContent, fieldMapEntry);
                    break;

                case Config.FieldMapping.FieldType.SMSSOURCE:
                    activeDirectoryItem.SourceFormat = (DravotecActiveDirectoryItem.SMSSourceFormat)Enum.Parse(typeof(DravotecActiveDirectoryItem.SMSSourceFormat), GetContent(propertyContent, fieldMapEntry));
                    break;

                case Config.FieldMapping.FieldType.MAXPARTS:
                    activeDirectoryItem.MaxParts = Convert.ToInt32(GetContent(propertyContent, fieldMapEntry));
                    break;

                case Config.FieldMapping.FieldType.EMAILASPREFIX:
                    activeDirectoryItem.EmailAsPrefix = GetBoolean(GetContent(propertyContent, fieldMapEntry), false);
                    break;

                case Config.FieldMapping.FieldType.REPLACEWITHSPACES:
                    activeDirectoryItem.ReplaceWithSpaces = GetBoolean(GetContent(propertyContent, fieldMapEntry), false);
                    break;

                case Config.FieldMapping.FieldType.SENDASFLASH:
                    activeDirectoryItem.SendAsFlash = GetBoolean(GetContent(propertyContent, fieldMapEntry), false);
                    break;

                case Config.FieldMapping.FieldType.REQUESTSTATUSREPORT:
                    activeDirectoryItem.RequestStatusReport = GetBoolean(GetContent(propertyContent, fieldMapEntry), false);
                    break;

                case Config.FieldMapping.FieldType.REPORTMAILFORMAT:
                    DravotecActiveDirectoryItem.ReportFormat resultReportFormat = DravotecActiveDirectoryItem.ReportFormat.TEXT;
                    // Unlike the other enum fields, unknown text keeps the current format instead
                    // of throwing.
                    if (Enum.TryParse(GetContent(propertyContent, fieldMapEntry), out resultReportFormat))
                    {
                        activeDirectoryItem.ReportMailFormat = resultReportFormat;
                    }
                    break;

                case Config.FieldMapping.FieldType.SUPPRESSFIRSTSTATUSMAIL:
                    activeDirectoryItem.SuppressFirstStatusMail = GetBoolean(GetContent(propertyContent, fieldMapEntry), false);
                    break;

                case Config.FieldMapping.FieldType.ADD_CSID:
                case Config.FieldMapping.FieldType.ADD_BLOCKNAME:
                case Config.FieldMapping.FieldType.ADD_USERNUMBER:
                case Config.FieldMapping.FieldType.ADD_EXTENSION:
                    // Passes both the extracted but unconverted content and the converted content,
                    // so the additional block can see the value before and after conversion.
                    activeDirectoryItem.AddAdditionalFaxInboundNumberData(GetContent(propertyContent, fieldMapEntry, true), fieldMapEntry.Type, GetContent(propertyContent, fieldMapEntry));
                    break;
            }
        }

        /// <summary>
        /// For multi-valued attributes: FM keeps the first non-blank value, LM keeps the last
        /// non-blank one, and any other content type lets each value overwrite. With values '11',
        /// '', '22' in turn, FM gives '11', LM gives '22', and the default also ends at '22'.
        /// </summary>
        private static string SetFirstOrLastMatch(string fieldValue, string newValue, Config.FieldMapping FieldMapEntry)
        {
            switch (FieldMapEntry.ContentType)
            {
                case Config.FieldMapping.FieldContentType.FIELDCONTENT_PARAM_FM:
                    return string.IsNullOrWhiteSpace(fieldValue)
                        ? newValue
                        : fieldValue;
                case Config.FieldMapping.FieldContentType.FIELDCONTENT_PARAM_LM:
                    return string.IsNullOrWhiteSpace(newValue)
                        ? fieldValue
                        : newValue;
                default:
                    return newValue;
            }
        }

        /// <summary>
        /// Keeps Domains free of duplicates by exact, case-sensitive comparison; blank domains are
        /// ignored.
        /// </summary>
        private static void AddDomain(string Domain, ArrayList Domains)
        {
            if (Domain.Trim().Length == 0)
            {
                return;
            }
            bool check = false;
            for (int i = 0; i < Domains.Count; i++)
            {
                if (Domain == (string)Domains[i])
                {
                    check = true;
                    break;
                }
            }
            if (!check)
            {
                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Add Domain [" + Domain + "]", Logger.LogLevel.TRACE, Logger.LogType.FILELOG);
                Domains.Add(Domain);
            }
        }

        /// <summary>
        /// Applies the request's trailing filter table to one search result. Filters are tried in
        /// table order, and within a filter each attribute value in turn; the first match returns
        /// that filter's permission. Without a request or table the result is NOMATCH, which the
        /// caller admits; with a table and no match the table's DefaultPermission applies.
        /// CONTAINS, STARTSWITH and ENDSWITH compare case-sensitively, REGEX ignores case.
        /// </summary>
        private static FilterResult ProcessTrailingFilters(Config.SyncConfig ConfigObject, SearchResult DirectoryEntry)
        {
            Regex regex = null;
            FilterResult filterResult = FilterResult.NOMATCH;
            int requestIndex = DirSyncConfig.FindDirectoryRequest(ConfigObject.DirectoryRequestName);
            if (requestIndex >= 0)
            {
                int tableIndex = DirSyncConfig.FindFilterTable(DirSyncConfig.DirectoryRequests[requestIndex].TrailingFilterName);
                if (tableIndex >= 0)
                {
                    for (int i = 0; i < DirSyncConfig.FilterTables[tableIndex].Filters.Length; i++)
                    {
                        Config.Filter filter = DirSyncConfig.FilterTables[tableIndex].Filters[i];
                        ResultPropertyValueCollection ResultPropertyValueCollection = DirectoryEntry.Properties[filter.DirectoryAttribute];
                        if (filter.Method == Config.Filter.ComparisonMethod.REGEX)
                        {
                            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "RegularExpressionConstructor: " + DirSyncConfig.FilterTables[tableIndex].Name + " [PATTERN|" + filter.Pattern + "]", Logger.LogLevel.TRACE, Logger.LogType.FILELOG);
                            // Compiled outside the try below, so an invalid pattern throws to the
                            // caller and ends the read.
                            regex = new Regex(pattern: filter.Pattern, options: RegexOptions.IgnoreCase);
                        }
                        // A filter whose attribute is empty on this object is skipped.
                        if (ResultPropertyValueCollection.Count > 0)
                        {
                            for (int j = 0; j < ResultPropertyValueCollection.Count; j++)
                            {
                                string filterContent = ResultPropertyValueCollection[j].ToString();
                                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Comparison: " + DirSyncConfig.FilterTables[tableIndex].Name + " [METHOD|" + filter.Method.ToString() + " [PATTERN|" + filter.Pattern + "] [PROPERTY|" + filterContent + "]", Logger.LogLevel.TRACE, Logger.LogType.FILELOG);

                                switch (filter.Method)
                                {
                                    case Config.Filter.ComparisonMethod.REGEX:
                                        try
                                        {
                                            if (regex.IsMatch(filterContent))
                                            {
                                                filterResult = (FilterResult)filter.Permission;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Pattern Exception Regular Expression: " + Environment.NewLine +
                                                "{" + Environment.NewLine + ex.ToString() + Environment.NewLine + "}", Logger.LogLevel.WARN, Logger.LogType.BOTH);
                                            // A regex failure during matching returns NOMATCH at
                                            // once, without trying later filters or the table
                                            // default.
                                            return filterResult;
                                        }
                                        break;

                                    case Config.Filter.ComparisonMethod.CONTAINS:
                                        if (filterContent.Contains(filter.Pattern))
                                        {
                                            filterResult = (FilterResult)filter.Permission;
                                        }
                                        break;

                                    case Config.Filter.ComparisonMethod.STARTSWITH:
                                        if (filterContent.StartsWith(filter.Pattern))
                                        {
                                            filterResult = (FilterResult)filter.Permission;
                                        }
                                        break;

                                    case Config.Filter.ComparisonMethod.ENDSWITH:
                                        if (filterContent.EndsWith(filter.Pattern))
                                        {
                                            filterResult = (FilterResult)filter.Permission;
                                        }
                                        break;
                                }

                                if (filterResult != FilterResult.NOMATCH)
                                {
                                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Filter: " + DirSyncConfig.FilterTables[tableIndex].Name + " [METHOD|" + filter.Method.ToString() + " [PATTERN|" + filter.Pattern + "] [PROPERTY|" + filterContent + "] [PERMISSION|" + filterResult + "]", Logger.LogLevel.TRACE, Logger.LogType.FILELOG);
                                    return filterResult;
                                }
                            }
                        }
                    }
                    if (filterResult == FilterResult.NOMATCH)
                    {
                        filterResult = (FilterResult)DirSyncConfig.FilterTables[tableIndex].DefaultPermission;
                        CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Config Default [PERMISSION|" + filterResult + "]", Logger.LogLevel.TRACE, Logger.LogType.FILELOG);
                        return filterResult;
                    }
                }
            }
            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Application Default [PERMISSION|" + filterResult + "]", Logger.LogLevel.TRACE, Logger.LogType.FILELOG);
            return filterResult;
        }

        /// <summary>
        /// Extracts the usable part of a raw value according to the mapping's content type, then
        /// runs the named conversion table unless skipConversion is set. Content that does not fit
        /// the type yields an empty string, which still passes through the conversions and may be
        /// replaced by a default there.
        /// </summary>
        private static string GetContent(string Content, Config.FieldMapping MappingField, bool skipConversion = false)
        {
            string Result = "";
            switch (MappingField.ContentType)
            {
                case Config.FieldMapping.FieldContentType.FIELDCONTENT:
                    Result = Content;
                    break;

                case Config.FieldMapping.FieldContentType.FIELDCONTENT_SMTP:
                    if (Content.Length > 5 && Content.Substring(0, 5).ToLower() == "smtp:")
                    {
                        Result = Content.Substring(5);
                    }
                    break;

                case Config.FieldMapping.FieldContentType.FIELDCONTENT_SMTP_LC:
                    if (Content.Length > 5 && Content.Substring(0, 5) == "smtp:")
                    {
                        Result = Content.Substring(5);
                    }
                    break;

                case Config.FieldMapping.FieldContentType.FIELDCONTENT_SMTP_UC:
                    if (Content.Length > 5 && Content.Substring(0, 5) == "SMTP:")
                    {
                        Result = Content.Substring(5);
                    }
                    break;

                case Config.FieldMapping.FieldContentType.FIELDCONTENT_PARAM_FM:
                case Config.FieldMapping.FieldContentType.FIELDCONTENT_PARAM_LM:
                    // Builder holds a literal prefix for these types: 'tel=123' with Builder
                    // 'tel=' gives '123', and the content must be longer than the prefix.
                    if (Content.Length > MappingField.Builder.Length && MappingField.Builder.Length > 0 &&
                        Content.Substring(0, MappingField.Builder.Length) == MappingField.Builder)
                    {
                        Result = Content.Substring(MappingField.Builder.Length);
                    }
                    break;

                case Config.FieldMapping.FieldContentType.FIELDBUILDER:
                    // The template, fallback and split characters all come from the mapping; see
                    // BuildField.
                    Result = BuildField(Content, MappingField.Builder, MappingField.DefaultValue, MappingField.Separator);
                    break;

                case Config.FieldMapping.FieldContentType.UNDEFINED:
                default:
                    Result = "";
                    break;
            }

            if (!skipConversion)
            {
                Result = DoConversion(Result, MappingField.ConversionName, MappingField.DefaultValue);
            }

            return Result;
        }

        /// <summary>
        /// Runs every step of the named conversion table in order on the trimmed content, each step
        /// working on the previous step's output; an unknown table name returns the trimmed
        /// content. bSetDefault records whether any step so far changed the value, which SETDEFAULT
        /// steps read. CONVERSION steps run another table recursively with the same default.
        /// </summary>
        private static string DoConversion(string Content, string ConversionName, string DefaultValue)
        {
            string Rest = Content.Trim(), InRest = Rest;
            Boolean bSetDefault = false;
            int tableIndex = DirSyncConfig.FindConversionTable(ConversionName);
            if (tableIndex >= 0)
            {
                for (int i = 0; i < DirSyncConfig.ConversionTables[tableIndex].Conversions.Length; i++)
                {
                    Config.Conversion conversion = DirSyncConfig.ConversionTables[tableIndex].Conversions[i];
                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Conversiontype: " + conversion.Type.ToString() + " | Content: " + Rest + " | From: " + conversion.From + " | To: " + conversion.To, Logger.LogLevel.TRACE, Logger.LogType.FILELOG);

                    switch (conversion.Type)
                    {
                        case Config.Conversion.ConversionType.ALL:
                            Rest = Rest.Replace(conversion.From, conversion.To);
                            break;

                        case Config.Conversion.ConversionType.EXACT:
                            // Case-insensitive comparison of the whole value; a match replaces it
                            // entirely.
                            Rest = Rest.ToLower() == conversion.From.ToLower() ? conversion.To : Rest;
                            break;

                        case Config.Conversion.ConversionType.EXACTCASE:
                            Rest = Rest == conversion.From ? conversion.To : Rest;
                            break;

                        case Config.Conversion.ConversionType.UPPER:
                            Rest = Rest.ToUpper();
                            break;

                        case Config.Conversion.ConversionType.LOWER:
                            Rest = Rest.ToLower();
                            break;

                        case Config.Conversion.ConversionType.CUT:
                            // To holds a signed length: 3 turns 'abcdef' into 'abc', -2 turns it
                            // into 'ef', and values not longer than the length stay as they are. A
                            // non-numeric To throws.
                            int Length = Convert.ToInt32(conversion.To);
                            Rest = Length > 0 && Rest.Length > Length ? Rest.Substring(0, Length) : Rest;
                            Rest = Length < 0 && Rest.Length > Math.Abs(Length) ? Rest.Substring(Rest.Length + Length) : Rest;
                            break;

                        case Config.Conversion.ConversionType.CONTAINS:
                            // Case-insensitive substring test; a hit replaces the whole value with
                            // To.
                            Rest = Rest.ToLower().Contains(conversion.From.ToLower()) ? conversion.To : Rest;
                            break;

                        case Config.Conversion.ConversionType.REGEXCONTAINS:
                            try
                            {
                                // Any non-empty match replaces the whole value with To; an empty
                                // match counts as no match.
                                Match Result = Regex.Match(Rest, conversion.From, RegexOptions.None);
                                Rest = Result.Length > 0 ? conversion.To : Rest;
                            }
                            catch (Exception ex)
                            {
                                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Error while processing regular expression: " + Environment.NewLine +
                                    "{" + Environment.NewLine + ex.ToString() + Environment.NewLine + "}", Logger.LogLevel.WARN, Logger.LogType.BOTH);
                            }

                            break;

                        case Config.Conversion.ConversionType.REGEX:
                        case Config.Conversion.ConversionType.REGEXREPLACE:
                        case Config.Conversion.ConversionType.REGEXFORCE:
                            // With a To value, or always for REGEXREPLACE, matches are replaced;
                            // with an empty To the result is all matches joined, so pattern \d on
                            // 'a1b22' gives '122'. REGEX and REGEXREPLACE keep the old value when
                            // the result is blank, REGEXFORCE takes even a blank result.
                            if (!string.IsNullOrWhiteSpace(conversion.From))
                            {
                                string RegexResult = "";
                                try
                                {
                                    if (!string.IsNullOrWhiteSpace(conversion.To) || conversion.Type == Config.Conversion.ConversionType.REGEXREPLACE)
                                    {
                                        RegexResult = Regex.Replace(Rest, conversion.From, conversion.To, RegexOptions.IgnoreCase);
                                    }
                                    else
                                    {
                                        Regex p = new Regex(conversion.From, RegexOptions.IgnoreCase);
                                        for (Match m = p.Match(Rest); m.Success; m = m.NextMatch())
                                        {
                                            RegexResult = RegexResult + m.Value;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Error while processing regular expression: " + Environment.NewLine +
                                        "{" + Environment.NewLine + ex.ToString() + Environment.NewLine + "}", Logger.LogLevel.WARN, Logger.LogType.BOTH);
                                }
                                if (conversion.Type == Config.Conversion.ConversionType.REGEXFORCE)
                                {
                                    Rest = RegexResult;
                                }
                                else if
                                    (!string.IsNullOrWhiteSpace(RegexResult))
                                {
                                    Rest = RegexResult;
                                }
                            }
                            break;

                        case Config.Conversion.ConversionType.SETDEFAULT:
                            // LEFT yields value then default and RIGHT yields default then value,
                            // both only once an earlier step has changed the value; any other From
                            // replaces the value with the default only while no step has changed
                            // it.
                            switch (conversion.From.ToUpper())
                            {
                                case "LEFT":
                                    if (bSetDefault)
                                    {
                                        Rest = Rest + DefaultValue;
                                    }

                                    break;

                                case "RIGHT":
                                    if (bSetDefault)
                                    {
                                        Rest = DefaultValue + Rest;
                                    }

                                    break;

                                default:
                                    if (!bSetDefault)
                                    {
                                        Rest = DefaultValue;
                                    }

                                    break;
                            }

                            break;

                        case Config.Conversion.ConversionType.CONVERSION:
                            if (!string.IsNullOrWhiteSpace(conversion.From))
                            {
                                Rest = DoConversion(Rest, conversion.From, DefaultValue);
                            }
                            break;

                        case Config.Conversion.ConversionType.SHRINK:
                            Rest = Shrink(Rest, conversion.From, conversion.To);
                            break;

                        case Config.Conversion.ConversionType.INSERT:
                            // Fills the '{CONTENT}' and '{DEFAULT}' placeholders in To, so To
                            // '+{CONTENT}' on '123' gives '+123'.
                            Rest = conversion.To.Replace("{CONTENT}", Rest).Replace("{DEFAULT}", DefaultValue);
                            break;

                        case Config.Conversion.ConversionType.NORMALIZE_PLUS:
                        case Config.Conversion.ConversionType.NORMALIZE_ZERO:
                            // Normalises to digits with the plus or zero form, without checking
                            // the country code.
                            Rest = NormalisePhoneNumber(Rest, conversion.Type);
                            break;

                        case Config.Conversion.ConversionType.NORMALIZE_CCC_PLUS:
                        case Config.Conversion.ConversionType.NORMALIZE_CCC_ZERO:
                            // Same normalisation followed by the country-code check in
                            // ValidatePhoneNumber.
                            Rest = NormalisePhoneNumber(Rest, conversion.Type, true);
                            break;

                        case Config.Conversion.ConversionType.OFF:
                            break;
                    }

                    // Compared with the trimmed input, so once set the flag stays set even if a
                    // later step restores the original text.
                    if (Rest != InRest)
                    {
                        bSetDefault = true;
                    }

                }
            }

            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Conversionresult: " + Rest, Logger.LogLevel.TRACE, Logger.LogType.FILELOG);

            return Rest;
        }

        /// <summary>
        /// Takes the target length from To after NumericsOnly keeps its digits; a blank result
        /// means 0, which disables shrinking.
        /// </summary>
        private static string Shrink(string content, string shrinkableChars, string length)
        {
            length = CommonFunctions.NumericsOnly(length);
            int Length = string.IsNullOrWhiteSpace(length) ? 0 : Convert.ToInt32(length);

            return Shrink(content, shrinkableChars, Length);
        }

        /// <summary>
        /// Cuts the string until the length of the content is shorter than the given length. Only cuts shrinkableChars. Cuts from right side.
        /// </summary>
        /// <param name="content"></param>
        /// <param name="shrinkableChars"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        private static string Shrink(string content, string shrinkableChars, int length)
        {
            if (length < 1 || shrinkableChars.Length < 1)
            {
                return content;
            }
            // Removes the rightmost shrinkable character per pass until the length fits or none is
            // left. Example: '12 34 56' with ' ' and length 6 becomes '12 3456', then '123456'.
            while (content.Length > length)
            {
                bool split = false;
                for (int i = content.Length - 1; i >= 0; i--)
                {
                    if (shrinkableChars.Contains(content.Substring(i, 1)))
                    {
                        content = content.Remove(i, 1);
                        split = true;
                        break;
                    }
                }
                if (!split)
                {
                    break;
                }
            }
            return content;
        }

        /// <summary>
        /// Builds the attribute list for the search: every mapped source attribute, the fixed
        /// attributes the sync reads itself, the alternative manager attribute when digests are on,
        /// 'member' when a group filter is set, and every trailing-filter attribute. Each name is
        /// added once, compared case-sensitively, in that order.
        /// </summary>
        private static string[] GetPropertiesToRead(Config.SyncConfig ConfigObject, Config.DirectoryRequest RequestObject)
        {
            ArrayList PropertiesToRead = new ArrayList();

            #region dataMapping
            int mappingIndex = DirSyncConfig.FindMapping(ConfigObject.MappingName);
            if (mappingIndex >= 0)
            {
                for (int ii = 0; ii < DirSyncConfig.Mappings[mappingIndex].FieldMappings.Length; ii++)
                {
                    if (!PropertiesToRead.Contains(DirSyncConfig.Mappings[mappingIndex].FieldMappings[ii].DataSourceFieldName))
                    {
                        PropertiesToRead.Add(DirSyncConfig.Mappings[mappingIndex].FieldMappings[ii].DataSourceFieldName);
                    }
                }
            }
            #endregion

            #region objectClass
            if (!PropertiesToRead.Contains("objectClass"))
            {
                PropertiesToRead.Add("objectClass");
            }
            #endregion

            #region distinguishedName
            if (!PropertiesToRead.Contains("distinguishedName"))
            {
                PropertiesToRead.Add("distinguishedName");
            }
            #endregion

            #region managedBy
            if (!PropertiesToRead.Contains("managedBy"))
            {
                PropertiesToRead.Add("managedBy");
            }
            #endregion

            #region msExchRecipientTypeDetails
            if (!PropertiesToRead.Contains("msExchRecipientTypeDetails"))
            {
                PropertiesToRead.Add("msExchRecipientTypeDetails");
            }
            #endregion

            #region userAccountControl
            if (!PropertiesToRead.Contains("userAccountControl"))
            {
                PropertiesToRead.Add("userAccountControl");
            }
            #endregion

            #region AlternativeManagedByDataSourceFieldName
            if (!string.IsNullOrWhiteSpace(RequestObject.AlternativeManagedByDataSourceFieldName)
                && RequestObject.SendDigestToGroupManager
                && !PropertiesToRead.Contains(RequestObject.AlternativeManagedByDataSourceFieldName))
            {
                PropertiesToRead.Add(RequestObject.AlternativeManagedByDataSourceFieldName);
            }
            #endregion

            #region GroupFilterName
            if (!PropertiesToRead.Contains("member")
                && !string.IsNullOrWhiteSpace(RequestObject.GroupFilterName))
            {
                PropertiesToRead.Add("member");
            }
            #endregion

            #region TrailingFilter
            int currentRequestIndex = DirSyncConfig.FindDirectoryRequest(ConfigObject.DirectoryRequestName);
            if (currentRequestIndex >= 0)
            {
                int filterIndex = DirSyncConfig.FindFilterTable(DirSyncConfig.DirectoryRequests[currentRequestIndex].TrailingFilterName);
                if (filterIndex >= 0)
                {
                    for (int i = 0; i < DirSyncConfig.FilterTables[filterIndex].Filters.Length; i++)
                    {
                        Config.Filter filter = DirSyncConfig.FilterTables[filterIndex].Filters[i];
                        if (!PropertiesToRead.Contains(filter.DirectoryAttribute))
                        {
                            PropertiesToRead.Add(filter.DirectoryAttribute);
                        }
                    }
                }
            }
            #endregion

            LogArrayLists(ConfigObject, PropertiesToRead, "Attributes");

            return (string[])PropertiesToRead.ToArray(typeof(string));
        }

        /// <summary>
        /// Joins all values of an attribute with no separator, so a single-valued attribute comes
        /// back as is; a blank name, a null result or a missing attribute gives an empty string.
        /// </summary>
        private static string GetPropertyString(SearchResult ResultEntry, string PropertyName)
        {
            string propertyValue = "";

            if (string.IsNullOrWhiteSpace(PropertyName) || ResultEntry == null)
            {
                return propertyValue;
            }

            ResultPropertyValueCollection resultPropertyValueCollection = ResultEntry.Properties[PropertyName];
            if (resultPropertyValueCollection.Count == 0)
            {
                return propertyValue;
            }

            for (int i = 0; i < resultPropertyValueCollection.Count; i++)
            {
                propertyValue = propertyValue + resultPropertyValueCollection[i].ToString();
            }

            return propertyValue;
        }

        /// <summary>
        /// Returns each value of an attribute as a string in directory order; every early exit
        /// returns an empty list rather than null, so callers can read Count safely.
        /// </summary>
        private static ArrayList GetPropertyStringArray(SearchResult ResultEntry, string PropertyName)
        {
            ArrayList propertyValues = new ArrayList();
            if (string.IsNullOrWhiteSpace(PropertyName))
            {
                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "GetPropertyStringArray: Property Name is empty", Logger.LogLevel.FINETRACE, Logger.LogType.FILELOG);
                return propertyValues;
            }

            if (ResultEntry == null)
            {
                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "GetPropertyStringArray: Active Directory Item IS NULL", Logger.LogLevel.FINETRACE, Logger.LogType.FILELOG);
                return propertyValues;
            }
            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, string.Format("GetPropertyStringArray: [AD-ITEM-PATH:{0}] [PROPERTY-TO-READ:{1}]", ResultEntry.Path, PropertyName), Logger.LogLevel.FINETRACE, Logger.LogType.FILELOG);

            ResultPropertyValueCollection resultPropertyValueCollection = ResultEntry.Properties[PropertyName];
            if (resultPropertyValueCollection == null)
            {
                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, string.Format("GetPropertyStringArray: Property IS NULL [AD-ITEM-PATH:{0}] [PROPERTY:{1}]", ResultEntry.Path, PropertyName), Logger.LogLevel.FINETRACE, Logger.LogType.FILELOG);
                return propertyValues;
            }

            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, string.Format("GetPropertyStringArray: [AD-ITEM-PATH:{0}] [PROPERTY:{1}] [NUMBER-OF-ITEMS:{2}]", ResultEntry.Path, PropertyName, resultPropertyValueCollection.Count), Logger.LogLevel.FINETRACE, Logger.LogType.FILELOG);

            if (resultPropertyValueCollection.Count == 0)
            {
                return propertyValues;
            }

            for (int i = 0; i < resultPropertyValueCollection.Count; i++)
            {
                propertyValues.Add(resultPropertyValueCollection[i].ToString());
            }

            return propertyValues;
        }

        /// <summary>
        /// Tests two numeric attributes against the request's UserAccountChecks value, whose bits
        /// select which tests must all pass: 1 needs bit 0x80 set in msExchRecipientTypeDetails, 2
        /// needs bit 2097152 clear there, 4 needs bit 2 of userAccountControl clear, 8 needs its
        /// bit 16 clear, and 16 needs bit 1 of msExchRecipientTypeDetails set. A false result only
        /// marks the entry deactivated.
        /// </summary>
        private static bool CheckADAccount(SearchResult resultItem, Config.DirectoryRequest RequestConfig)
        {
            if (RequestConfig.UserAccountChecks == Config.DirectoryRequest.ADUserAccountChecks.NOCHECKS)
            {
                return true;
            }

            bool result = true;
            string AD_AccountControl = GetPropertyString(resultItem, "userAccountControl");
            string AD_MailAccountType = GetPropertyString(resultItem, "msExchRecipientTypeDetails");
            long AD_AccountControlLong = 0;
            // Missing or unparseable attributes read as 0, so tests needing a set bit fail and
            // tests needing a clear bit pass.
            long.TryParse(AD_AccountControl, out AD_AccountControlLong);
            long AD_MailAccountTypeLong = 0;
            long.TryParse(AD_MailAccountType, out AD_MailAccountTypeLong);
            // Case 5 is 1 + 4: recipient type 128 with userAccountControl 514 fails because 514 &
            // 2 is 2, while 512 passes. Values above 31 fall to the default and pass.
            switch ((int)RequestConfig.UserAccountChecks)
            {
                case 1: result = (AD_MailAccountTypeLong & 0x80L) == 128L;
                    break;
                case 2: result = !((AD_MailAccountTypeLong & 2097152L) == 2097152L);
                    break;
                case 3: result = (AD_MailAccountTypeLong & 0x80L) == 128L && !((AD_MailAccountTypeLong & 2097152L) == 2097152L);
                    break;
                case 4: result = !((AD_AccountControlLong & 2L) == 2L);
                    break;
                case 5: result = (AD_MailAccountTypeLong & 0x80L) == 128L && !((AD_AccountControlLong & 2L) == 2L);
                    break;
                case 6: result = (AD_MailAccountTypeLong & 2097152L) != 2097152L && !((AD_AccountControlLong & 2L) == 2L);
                    break;
                case 7: result = (AD_MailAccountTypeLong & 0x80L) == 128L && (AD_MailAccountTypeLong & 2097152L) != 2097152L && !((AD_AccountControlLong & 2L) == 2L);
                    break;
                case 8: result = !((AD_AccountControlLong & 16L) == 16L);
                    break;
                case 9: result = (AD_MailAccountTypeLong & 0x80L) == 128L && !((AD_AccountControlLong & 16L) == 16L);
                    break;
                case 10: result = (AD_MailAccountTypeLong & 2097152L) != 2097152L && !((AD_AccountControlLong & 16L) == 16L);
                    break;
                case 11: result = (AD_MailAccountTypeLong & 0x80L) == 128L && (AD_MailAccountTypeLong & 2097152L) != 2097152L && !((AD_AccountControlLong & 16L) == 16L);
                    break;
                case 12: result = (AD_AccountControlLong & 2L) != 2L && !((AD_AccountControlLong & 16L) == 16L);
                    break;
                case 13: result = (AD_MailAccountTypeLong & 0x80L) == 128L && (AD_AccountControlLong & 2L) != 2L && !((AD_AccountControlLong & 16L) == 16L);
                    break;
                case 14: result = (AD_MailAccountTypeLong & 2097152L) != 2097152L && (AD_AccountControlLong & 2L) != 2L && !((AD_AccountControlLong & 16L) == 16L);
                    break;
                case 15: result = (AD_MailAccountTypeLong & 0x80L) == 128L && (AD_MailAccountTypeLong & 2097152L) != 2097152L && (AD_AccountControlLong & 2L) != 2L && !((AD_AccountControlLong & 16L) == 16L);
                    break;
                case 16: result = (AD_MailAccountTypeLong & 1L) == 1L;
                    break;
                case 17: result = (AD_MailAccountTypeLong & 1L) == 1L && (AD_MailAccountTypeLong & 0x80L) == 128L;
                    break;
                case 18: result = (AD_MailAccountTypeLong & 1L) == 1L && !((AD_MailAccountTypeLong & 2097152L) == 2097152L);
                    break;
                case 19: result = (AD_MailAccountTypeLong & 1L) == 1L && (AD_MailAccountTypeLong & 0x80L) == 128L && !((AD_MailAccountTypeLong & 2097152L) == 2097152L);
                    break;
                case 20: result = (AD_MailAccountTypeLong & 1L) == 1L && !((AD_AccountControlLong & 2L) == 2L);
                    break;
                case 21: result = (AD_MailAccountTypeLong & 1L) == 1L && (AD_MailAccountTypeLong & 0x80L) == 128L && !((AD_AccountControlLong & 2L) == 2L);
                    break;
                case 22: result = (AD_MailAccountTypeLong & 1L) == 1L && (AD_MailAccountTypeLong & 2097152L) != 2097152L && !((AD_AccountControlLong & 2L) == 2L);
                    break;
                case 23: result = (AD_MailAccountTypeLong & 1L) == 1L && (AD_MailAccountTypeLong & 0x80L) == 128L && (AD_MailAccountTypeLong & 2097152L) != 2097152L && !((AD_AccountControlLong & 2L) == 2L);
                    break;
                case 24: result = (AD_MailAccountTypeLong & 1L) == 1L && !((AD_AccountControlLong & 16L) == 16L);
                    break;
                case 25: result = (AD_MailAccountTypeLong & 1L) == 1L && (AD_MailAccountTypeLong & 0x80L) == 128L && !((AD_AccountControlLong & 16L) == 16L);
                    break;
                case 26: result = (AD_MailAccountTypeLong & 1L) == 1L && (AD_MailAccountTypeLong & 2097152L) != 2097152L && !((AD_AccountControlLong & 16L) == 16L);
                    break;
                case 27: result = (AD_MailAccountTypeLong & 1L) == 1L && (AD_MailAccountTypeLong & 0x80L) == 128L && (AD_MailAccountTypeLong & 2097152L) != 2097152L && !((AD_AccountControlLong & 16L) == 16L);
                    break;
                case 28: result = (AD_MailAccountTypeLong & 1L) == 1L && (AD_AccountControlLong & 2L) != 2L && !((AD_AccountControlLong & 16L) == 16L);
                    break;
                case 29: result = (AD_MailAccountTypeLong & 1L) == 1L && (AD_MailAccountTypeLong & 0x80L) == 128L && (AD_AccountControlLong & 2L) != 2L && !((AD_AccountControlLong & 16L) == 16L);
                    break;
                case 30: result = (AD_MailAccountTypeLong & 1L) == 1L && (AD_MailAccountTypeLong & 2097152L) != 2097152L && (AD_AccountControlLong & 2L) != 2L && !((AD_AccountControlLong & 16L) == 16L);
                    break;
                case 31: result = (AD_MailAccountTypeLong & 1L) == 1L && (AD_MailAccountTypeLong & 0x80L) == 128L && (AD_MailAccountTypeLong & 2097152L) != 2097152L && (AD_AccountControlLong & 2L) != 2L && !((AD_AccountControlLong & 16L) == 16L);
                    break;
                default: result = true;
                    break;
            }

            string distinguishedName = GetPropertyString(resultItem, "distinguishedName");
            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, string.Format("ActiveDirectory-AccountControl: [DN:{4}] [USERACCOUNTCONTROL:{0}] [MSEXCHRECIPIENTTYPEDETAILS:{1}] [CHECKFOR:{2}] [READY_TO_SYNC:{3}]", new object[]
            {
                    AD_AccountControl,
                    AD_MailAccountType,
                    RequestConfig.UserAccountChecks.ToString(),
                    result,
                    distinguishedName
            }), Logger.LogLevel.TRACE, Logger.LogType.FILELOG);

            return result;
        }

        /// <summary>
        /// Fills a builder template from a split value: each '[prefix]' or '[prefix|n]' placeholder
        /// is replaced by GetField's result for that prefix and index. Content 'a=1,b=2,a=3' with
        /// builder '[a=|2]/[b=]' gives '3/2'. When every placeholder resolves to empty,
        /// DefaultString is returned instead of the blank template.
        /// </summary>
        private static string BuildField(string Content, string Builder, string DefaultString, string OtherSeparator)
        {
            char[] Separator = new char[] { ',' };
            // Every character of a custom separator splits on its own, so ';|' splits on both ';'
            // and '|'.
            if (OtherSeparator.Length > 0)
            {
                Separator = OtherSeparator.ToCharArray();
            }

            string[] Field = Content.Split(Separator);

            bool NoField = false;

            while (true)
            {
                // Searches from the start each pass, which works because each pass replaces the
                // found placeholder, and identical placeholders are replaced together; a '['
                // without a later ']' ends the loop and stays literal.
                int Pos = Builder.IndexOf("[");
                if (Pos == -1)
                {
                    break;
                }

                int EndPos = Builder.IndexOf("]", Pos);
                if (EndPos == -1)
                {
                    break;
                }

                int IndexPos = Builder.IndexOf("|", Pos);
                int StringIndex = 0;
                if (IndexPos > -1 && IndexPos < EndPos)
                {
                    // The index after '|' must be an integer, negative to count from the back;
                    // other text throws.
                    StringIndex = Convert.ToInt32(Builder.Substring(IndexPos + 1, EndPos - IndexPos - 1));
                }

                string OriginalString = Builder.Substring(Pos, EndPos - Pos + 1);
                string SearchString = Builder.Substring(Pos + 1, EndPos - Pos - 1);
                if (IndexPos > -1 && IndexPos < EndPos)
                {
                    SearchString = Builder.Substring(Pos + 1, IndexPos - Pos - 1);
                }

                string NewString = GetField(Field, SearchString, StringIndex);
                Builder = Builder.Replace(OriginalString, NewString);
                if (!NoField)
                {
                    NoField = NewString.Length > 0;
                }
            }
            if (!NoField)
            {
                return DefaultString;
            }
            else
            {
                return Builder;
            }
        }

        private static string BuildHeader(string[] Field, string Separator, string Delimiter)
        {
            return BuildHeader(Field, Separator, Delimiter, null);
        }

        /// <summary>
        /// Joins header names, each wrapped in Delimiter, with Separator, then appends the P13N
        /// field names in index order as extra columns matching the per-row values
        /// GetMail2FaxEntries writes. With delimiter D and separator ',', the names 'e-mail' and
        /// 'csid' give De-mailD,DcsidD.
        /// </summary>
        private static string BuildHeader(string[] Field, string Separator, string Delimiter, ArrayList P13NIndex)
        {
            string Result = "";
            for (int i = 0; i < Field.Length; i++)
            {
                if (Result.Trim().Length > 0)
                {
                    Result += Separator;
                }

                Result = Result + Delimiter + Field[i] + Delimiter;
            }
            if (P13NIndex != null)
            {
                for (int i = 0; i < P13NIndex.Count; i++)
                {
                    if (Result.Trim().Length > 0)
                    {
                        Result += Separator;
                    }

                    Result = Result + Delimiter + (string)P13NIndex[i] + Delimiter;
                }
            }
            return Result;
        }

        /// <summary>
        /// Default handling trims and delimits non-empty text; an empty value stays empty, with no
        /// delimiters.
        /// </summary>
        private static string BuildOutField(string Content, string Delimiter)
        {
            return BuildOutField(Content, Delimiter, OutputFieldHandling.AddDelimiter | OutputFieldHandling.TrimContent);
        }

        /// <summary>
        /// Steps run in a fixed order, so delimiters are added after trimming and case changes and
        /// are never altered by them.
        /// </summary>
        private static string BuildOutField(string Content, string Delimiter, OutputFieldHandling Handling)
        {
            if ((Handling & OutputFieldHandling.TrimContent) == OutputFieldHandling.TrimContent)
            {
                Content = Content.Trim();
            }

            if ((Handling & OutputFieldHandling.ConvertToLowerCase) == OutputFieldHandling.ConvertToLowerCase)
            {
                Content = Content.ToLower();
            }

            if ((Handling & OutputFieldHandling.ReplaceUnderscoreWithDash) == OutputFieldHandling.ReplaceUnderscoreWithDash)
            {
                Content = Content.Replace("_", "-");
            }

            // Non-empty values get delimiters with AddDelimiter, empty ones only with
            // AddDelimiterToEmptyField; ' Abc_D ' under EnumToString gives abc-d inside
            // delimiters.
            if (((Handling & OutputFieldHandling.AddDelimiter) == OutputFieldHandling.AddDelimiter && Content.Length > 0) ||
                ((Handling & OutputFieldHandling.AddDelimiterToEmptyField) == OutputFieldHandling.AddDelimiterToEmptyField && Content.Length == 0))
            {
                Content = Delimiter + Content + Delimiter;
            }
            return Content;
        }

        /// <summary>
        /// Numbers are trimmed but not delimited by default.
        /// </summary>
        private static string BuildOutField(long? NumericContent, string Delimiter)
        {
            return BuildOutField(NumericContent, Delimiter, OutputFieldHandling.TrimContent);
        }

        /// <summary>
        /// Builds string by refering to output field handling
        /// </summary>
        /// <param name="NumericContent">Number to build out field.</param>
        /// <param name="Delimiter"></param>
        /// <param name="Handling"></param>
        /// <returns></returns>
        private static string BuildOutField(long? NumericContent, string Delimiter, OutputFieldHandling Handling)
        {
            String Content = "";
            // A null value also passes this test, and its ToString is empty, so both null and 0
            // come out as an empty field.
            if (NumericContent != 0)
            {
                Content = NumericContent.ToString();
            }

            return BuildOutField(Content, Delimiter, Handling);
        }

        /// <summary>
        /// A null flag writes an empty field and drops AddDelimiterToEmptyField (value 2), so a
        /// missing flag is never delimited; true and false print as 'True' and 'False' and are
        /// lower-cased only when ConvertToLowerCase is set, as it is in EnumToString.
        /// </summary>
        private static string BuildOutField(bool? ContentValue, string Delimiter, OutputFieldHandling Handling)
        {
            String Content = "";
            if (ContentValue != null)
            {
                Content = ContentValue.ToString();
            }
            else if ((Handling & OutputFieldHandling.AddDelimiterToEmptyField) == OutputFieldHandling.AddDelimiterToEmptyField)
            {
                Handling = Handling - 2;
            }

            return BuildOutField(Content, Delimiter, Handling);
        }

        /// <summary>
        /// Used for enum values: their member name is the text, so EnumToString turns a name such
        /// as AB_CD into ab-cd.
        /// </summary>
        private static string BuildOutField(Object ContentObject, string Delimiter, OutputFieldHandling Handling)
        {
            String Content = "";
            if (ContentObject != null)
            {
                Content = ContentObject.ToString();
            }
            else if ((Handling & OutputFieldHandling.AddDelimiterToEmptyField) == OutputFieldHandling.AddDelimiterToEmptyField)
            {
                Handling = Handling - 2;
            }

            return BuildOutField(Content, Delimiter, Handling);
        }

        /// <summary>
        /// Look for and get fields
        /// </summary>
        /// <param name="Content"></param>
        /// <param name="SearchString"></param>
        /// <param name="Index"></param>
        /// <returns></returns>
        private static string GetField(string[] Content, string SearchString, int Index)
        {
            string Result = "";
            int LineNo = 0;
            // Prefix matches are case-sensitive. Index 0 takes the first match, a positive n the
            // n-th from the front, a negative n the n-th from the back. With fields 'a=1', 'b=2',
            // 'a=3' and prefix 'a=': 0 gives '1', 2 gives '3', -1 gives '3', 3 gives an empty
            // string.
            if (Index < 0)
            {
                for (int j = Content.Length - 1; j >= 0; j--)
                {
                    if ((Content[j].Length >= SearchString.Length) && (Content[j].Substring(0, SearchString.Length) == SearchString))
                    {
                        LineNo--;
                        if (Index == LineNo)
                        {
                            Result = Content[j].Substring(SearchString.Length).Trim();
                            break;
                        }
                    }
                }
            }
            else
            {
                for (int j = 0; j < Content.Length; j++)
                {
                    if ((Content[j].Length >= SearchString.Length) && (Content[j].Substring(0, SearchString.Length) == SearchString))
                    {
                        LineNo++;
                        if ((Index == 0) || ((Index > 0) && (Index == LineNo)))
                        {
                            Result = Content[j].Substring(SearchString.Length).Trim();
                            break;
                        }
                    }
                }
            }

            return Result;
        }

        /// <summary>
        /// Builds string converting certain characters
        /// </summary>
        /// <param name="Content">Filter to convert.</param>
        /// <returns>Converted filter.</returns>
        private static string SpecialFilter(string Content)
        {
            // Only double quotes are escaped, so content a"b becomes a\"b while backslashes pass
            // through as they are.
            Content = Content.Replace("\"", "\\" + "\"");
            return Content;
        }

        /// <summary>
        /// Converts string to bool value
        /// </summary>
        /// <param name="Value">String to convert.</param>
        /// <param name="DefaultValue">Value in case of failed conversion.</param>
        /// <returns>Converted value or default in case of failure.</returns>
        private static bool GetBoolean(string Value, bool DefaultValue)
        {
            bool Result;
            // Matching ignores case; any other text, including an empty string, returns
            // DefaultValue.
            switch (Value.ToLower())
            {
                case "true":
                case "yes":
                case "ja":
                case "t":
                case "y":
                case "j":
                case "1":
                case "+":
                    Result = true;
                    break;

                case "false":
                case "no":
                case "nein":
                case "f":
                case "n":
                case "0":
                case "-":
                    Result = false;
                    break;

                default:
                    Result = DefaultValue;
                    break;
            }
            return Result;
        }

        /// <summary>
        /// Counts profiles
        /// </summary>
        /// <param name="ProfileName">Profile to count</param>
        /// <param name="Counter">Sum count</param>
        /// <param name="ProfileCounter">Sorter for counted profiles</param>
        /// <returns>Sum of counted profiles.</returns>
        private static int ProfileCounter(string ProfileName, int Counter, SortedList<string, int> ProfileCounter)
        {
            // Adds one to Counter for each non-blank name and tallies distinct names
            // case-insensitively in the sorter, whose Count later becomes the number of profiles.
            // 'Sales', 'sales', 'HR' raise Counter by 3 and leave two keys.
            if (ProfileName.Trim().Length == 0)
            {
                return Counter;
            }

            Counter++;
            if (ProfileCounter.ContainsKey(ProfileName.ToLower()))
            {
                ProfileCounter[ProfileName.ToLower()]++;
            }
            else
            {
                ProfileCounter.Add(ProfileName.ToLower(), 1);
            }

            return Counter;
        }

        /// <summary>
        /// No conversion type and no country check: digits only, with a leading '+' turned into
        /// '00'; FaxInbound uses this form to compare numbers.
        /// </summary>
        private static string NormalisePhoneNumber(string Content)
        {
            return NormalisePhoneNumber(Content, null);
        }

        private static string NormalisePhoneNumber(string Content, Config.Conversion.ConversionType? ConvType)
        {
            return NormalisePhoneNumber(Content, ConvType, null);
        }

        /// <summary>
        /// Keeps only digits, turning a leading '+' into '00', then applies the conversion type
        /// and, when CheckCountryCode is true, ValidatePhoneNumber. '+12 (0)3-45' becomes
        /// '00120345', and NORMALIZE_PLUS then gives '+120345'.
        /// </summary>
        private static String NormalisePhoneNumber(string num, Config.Conversion.ConversionType? ConvType, bool? CheckCountryCode)
        {
            string newNum = "";
            for (int i = 0; i < num.Length; i++)
            {
                // '+' counts only in the first position; anywhere else it is dropped like any
                // other non-digit.
                if (i == 0 && num.Substring(i, 1) == "+")
                {
                    newNum = "00";
                }
                else if (Convert.ToChar(num.Substring(i, 1)) >= '0' && Convert.ToChar(num.Substring(i, 1)) <= '9')
                {
                    newNum = newNum + num.Substring(i, 1);
                }
            }

            if (ConvType == null)
            {
                ConvType = Config.Conversion.ConversionType.OFF;
            }

            if (ConvType != null)
            {
                switch (ConvType)
                {
                    case Config.Conversion.ConversionType.NORMALIZE_PLUS:
                    case Config.Conversion.ConversionType.NORMALIZE_CCC_PLUS:
                        if (newNum.Length >= 2 && newNum.Substring(0, 2) == "00")
                        {
                            newNum = "+" + newNum.Substring(2);
                        }

                        break;

                    // After the first pass the number holds only digits, so the '00' form from
                    // that pass is what NORMALIZE_ZERO returns.
                    case Config.Conversion.ConversionType.NORMALIZE_ZERO:
                        if (newNum.Length >= 1 && newNum.Substring(0, 1) == "+")
                        {
                            newNum = "00" + newNum.Substring(1);
                        }

                        break;
                }
            }

            if (CheckCountryCode == null)
            {
                CheckCountryCode = false;
            }

            // Only the CCC conversion types pass true here.
            if (CheckCountryCode == true)
            {
                newNum = ValidatePhoneNumber(number: newNum, validITUCodes: validITUCodes);
            }

            return newNum;
        }

        /// <summary>
        /// Finds the country code by taking up to three digits after a leading '00' or '+', then
        /// shortening it one digit at a time until it is a key in validITUCodes. If that code's
        /// flag is false and the next digit is '0', that zero is removed; numbers without a
        /// recognised prefix or code come back unchanged. '+120345' tries '+120', then '+12'; if
        /// '+12' is listed with flag false, the result is '+12345'.
        /// </summary>
        private static string ValidatePhoneNumber(string number, SortedList<string, bool> validITUCodes)
        {
            String newNum = number;
            String country = "";
            int len = 3;
            int reduce = 0;
            Match match = Regex.Match(number, @"^00\d{1," + len + @"}");
            // A length above 1 means at least one digit followed the prefix.
            if (match.Length > 1)
            {
                country = "+" + match.Value.Substring(2);
                // The '00' prefix is one character longer than '+', so reduce moves the checked
                // position by one: for '00120345' and code '+12' the digit checked is at index 4.
                reduce = 1;
            }
            else
            {
                match = Regex.Match(number, @"^\+\d{1," + len + @"}");
                if (match.Length > 1)
                {
                    country = match.Value;
                }
            }
            if (country.Length > 0)
            {
                while (country.Length > 1)
                {
                    if (!validITUCodes.ContainsKey(country))
                    {
                        country = country.Remove(country.Length - 1);
                    }
                    else
                    {
                        if (!validITUCodes[country])
                        {
                            if (newNum.Length > country.Length + reduce)
                            {
                                if (newNum.Substring(country.Length + reduce, 1) == "0")
                                {
                                    newNum = newNum.Remove(country.Length + reduce, 1);
                                }
                            }
                        }
                        break;
                    }
                }
            }
            return newNum;
        }

        /// <summary>
        /// Joins the primary address and the aliases with Separator for a FaxInbound recipients
        /// field. When MaximumEMailLength is positive, each alias is added only if the estimated
        /// length fits; rejected aliases are logged and listed in ErrorMessage, and a later,
        /// shorter alias may still fit. An alias whose text already appears anywhere in the joined
        /// string is not added again.
        /// </summary>
        private static FunctionResult ConcatenateAddresses(DravotecActiveDirectoryItem Item, Config.FaxInboundOptions FaxInboundSettings, int OverheadBytesPerAddress, string Separator)
        {
            FunctionResult Result = new FunctionResult();
            if (string.IsNullOrWhiteSpace(Separator))
            {
                Separator = commaSeparator;
            }

            Result.ResultString = Item.MailAddress.Trim();
            // Without fax inbound settings only the primary address is returned.
            if (FaxInboundSettings == null)
            {
                return Result;
            }

            int MaximumLength = FaxInboundSettings.MaximumEMailLength;
            int AddressCount = 0;
            if (!string.IsNullOrWhiteSpace(Result.ResultString))
            {
                AddressCount++;
            }

            for (int i = 0; i < Item.AliasAddresses.Count; i++)
            {
                string Address = ((string)Item.AliasAddresses[i]).Trim();
                if (!string.IsNullOrWhiteSpace(Address) && !Result.ResultString.Contains(Address))
                {
                    if (MaximumLength > 0)
                    {
                        int Length = AddressCount * (OverheadBytesPerAddress + 1) + Result.ResultString.Length + Address.Length + 1;
                        if (Length > MaximumLength)
                        {
                            CalvoTor.DirSyncLogger.LogSkippedEntries(DirSyncConfig, Address);

                            if (!string.IsNullOrWhiteSpace(Result.ErrorMessage))
                            {
                                Result.ErrorMessage = Result.ErrorMessage + ", " + Address;
                            }
                            else
                            {
                                Result.ErrorMessage = "MaxLength of the e-mail-address-field is exceeded for address: " + Address;
                            }
                            continue;
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(Result.ResultString))
                    {
                        Result.ResultString += Separator;
                    }
                    Result.ResultString += Address;
                    AddressCount++;
                }
            }
            return Result;
        }

        /// <summary>
        /// Follows sync config, credential and additional option set; any missing link means
        /// duplicates are not allowed.
        /// </summary>
        private static bool DuplicateEMailAddressesAllowed(int DirSyncConfigIdentifier)
        {
            int credentialIndex = DirSyncConfig.FindCredential(DirSyncConfig.SyncConfigs[DirSyncConfigIdentifier].CredentialName);
            if (credentialIndex < 0)
            {
                return false;
            }

            int additionalOptionIndex = DirSyncConfig.FindAdditionalOptionSet(DirSyncConfig.Credentials[credentialIndex].AdditionalOptionName);
            if (additionalOptionIndex < 0)
            {
                return false;
            }

            if (DirSyncConfig.AdditionalOptions[additionalOptionIndex] == null)
            {
                return false;
            }

            return DirSyncConfig.AdditionalOptions[additionalOptionIndex].DuplicateMailAddressesAllowed;
        }

        /// <summary>
        /// Linear, case-sensitive search; a blank key returns -1 without searching.
        /// </summary>
        private static int GetItemElementIndex(string Key, ArrayList Index)
        {
            if (Key.Trim().Length == 0)
            {
                return -1;
            }
            for (int i = 0; i < Index.Count; i++)
            {
                if (Key == (string)Index[i])
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Registers the mapping's field name in the shared index the first time it appears, so the
        /// index lists names in first-seen order across all items, then adds the value with the
        /// mapping's delimiter to the item's P13N or UCFG list. A blank field name drops the value.
        /// </summary>
        private static void AddItemElement(Config.FieldMapping FieldMapEntry, string Value, DravotecActiveDirectoryItem Item, ArrayList Index)
        {
            string Key = FieldMapEntry.FieldName.Trim();
            if (Key.Length == 0)
            {
                return;
            }
            if (GetItemElementIndex(Key, Index) == -1)
            {
                Index.Add(Key);
            }

            switch (FieldMapEntry.Type)
            {
                case Config.FieldMapping.FieldType.P13N:
                    Item.Personalisation.Add(new P13N(Key, Value, FieldMapEntry.Delimiter));
                    break;

                case Config.FieldMapping.FieldType.UCFG:
                    Item.UserConfiguration.Add(new P13N(Key, Value, FieldMapEntry.Delimiter));
                    break;
            }
        }

        /// <summary>
        /// Writes each entry as one line ending in the platform newline and rewinds the stream. The
        /// writer is flushed but not disposed, because disposing it would close the memory stream
        /// the caller still reads. A null list gives an empty stream.
        /// </summary>
        private static Stream ArrayListToStream(ArrayList Content)
        {
            Stream ps = new MemoryStream();
            if (Content == null)
            {
                return ps;
            }

            StreamWriter writer = new StreamWriter(ps, streamEncoding);
            for (int i = 0; i < Content.Count; i++)
            {
                writer.WriteLine((string)Content[i]);
            }

            writer.Flush();
            ps.Position = 0;
            return ps;
        }

        /// <summary>
        /// Ensures a trailing slash, then appends '?type=' and the member name for non-default
        /// types, so a base address 'base' with m2f becomes 'base/?type=m2f'.
        /// </summary>
        private static string AddServiceTypeToURL(string ServerAddress, URLServiceType ServiceType)
        {
            string Result = ServerAddress;
            if (Result.Substring(Result.Length - 1, 1) != "/")
            {
                Result = Result + "/";
            }

            if ((ServiceType == URLServiceType.rmx) || (ServiceType == URLServiceType.m2f) || (ServiceType == URLServiceType.f2m) || (ServiceType == URLServiceType.m2s))
            {
                Result = Result + "?type=" + ServiceType.ToString();
            }

            return Result;
        }

        /// <summary>
        /// GetCertHashString gives the certificate's SHA-1 hash as hexadecimal text, so the
        /// configured value must be that hex form without separators; letter case does not matter.
        /// Any policy error rejects the certificate before the fingerprint is compared.
        /// </summary>
        private static bool MyServerCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Check if certificate object is null
            if (certificate == null)
            {
                return false;
            }

            // Check for any SSL policy errors (e.g., hostname mismatch, certificate not trusted)
            if (sslPolicyErrors != System.Net.Security.SslPolicyErrors.None)
            {
                return false;
            }
            // If no fingerprint is specified, accept any valid certificate
            if (string.IsNullOrWhiteSpace(serverSslCertSha1Fingerprint))
            {
                return true;
            }

            // Compare the actual certificate fingerprint with the expected fingerprint
            string actualFingerprint = certificate.GetCertHashString();
            return serverSslCertSha1Fingerprint.Equals(actualFingerprint, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Posts the body to the credential's server address with Basic authentication and returns
        /// the response text, or text beginning '[ERROR-UPLOAD]' on failure. It tries up to Retries
        /// + 1 times; a certificate trust failure or HTTP 401 stops at once. The protocol choice
        /// changes the process-wide ServicePointManager setting.
        /// </summary>
        private static string UploadToDravotec(Config.Credential Credential, URLServiceType ServiceType, byte[] DataToPost)
        {

            // A negative retry setting still allows one attempt.
            int retryCount = Credential.Retries;
            if (retryCount < 0)
            {
                retryCount = 0;
            }

            string serverResponse = "";
            string URL = AddServiceTypeToURL(Credential.ServerAddress, ServiceType);
            try
            {
                // Each setter that throws NotSupportedException falls back to a narrower protocol
                // set; the first one accepted stays in force for the whole process.
                ServicePointManager.SecurityProtocol = (SecurityProtocolType)(0x3C00 | 0x300 | 0xC0);//TLS1.3 -- .NET 4.8
                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Used TLS 1.3", Logger.LogLevel.TRACE, Logger.LogType.FILELOG);
            }
            catch (NotSupportedException)
            {
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Used TLS 1.2", Logger.LogLevel.TRACE, Logger.LogType.FILELOG);
                }
                catch (NotSupportedException)
                {
                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11;
                        CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Used TLS 1.1", Logger.LogLevel.TRACE, Logger.LogType.FILELOG);
                    }
                    catch (NotSupportedException)
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                        CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Used TLS 1.0", Logger.LogLevel.TRACE, Logger.LogType.FILELOG);
                    }
                }
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL);

            // Without a fingerprint no callback is installed and the framework's default
            // certificate validation applies.
            if (!string.IsNullOrWhiteSpace(Credential.SslCertSha1Fingerprint))
            {
                serverSslCertSha1Fingerprint = Credential.SslCertSha1Fingerprint;
                request.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(MyServerCertificateValidationCallback);
            }

            switch (Credential.UsedHttpVersion)
            {
                case Config.Credential.HTTPVersionNumber.HTTP10:
                    request.ProtocolVersion = System.Net.HttpVersion.Version10;
                    break;

                case Config.Credential.HTTPVersionNumber.HTTP11:
                    request.ProtocolVersion = System.Net.HttpVersion.Version11;
                    break;

                default:
                    request.ProtocolVersion = System.Net.HttpVersion.Version11;
                    break;
            }

            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Upload to: [URI|" + URL + "] [ID|" + Credential.UserId + "] [HTTP-VERSION|" + request.ProtocolVersion + "]", Logger.LogLevel.DEBUG, Logger.LogType.FILELOG);

            // Sent as Base64 of 'user:password' in ASCII, so characters outside ASCII are replaced
            // with '?'.
            string userInfo = Credential.UserId + ":" + EncryptionHelper.DecryptString(Credential.Password);
            ASCIIEncoding asciiEncoder = new ASCIIEncoding();
            byte[] userInfoBytes = asciiEncoder.GetBytes(userInfo);
            request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(userInfoBytes));
            request.Method = "POST";

            // The content type follows the same compression setting Run used when building the
            // body.
            switch (Credential.Compression)
            {
                case Config.Credential.CompressionType.OFF:
                    request.ContentType = "application/json;charset=utf8";
                    break;
                case Config.Credential.CompressionType.GZIP:
                    request.ContentType = "application/x-gzip";
                    break;
                default:
                    request.ContentType = "application/json;charset=utf8";
                    break;
            }

            // A missing proxy entry leaves the request's default proxy handling.
            WebProxy proxy = DirSyncConfig.GetProxy(Credential.ProxyCredentialName);
            if (proxy != null)
            {
                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Upload is using proxy: [URI|" + proxy.Address + "]", Logger.LogLevel.DEBUG, Logger.LogType.FILELOG);
                request.Proxy = proxy;
            }

            try
            {
                // The body is written once before the retry loop; a failed request cannot be sent
                // again, so each retry sends a new one with the same settings and body.
                using (Stream postData = request.GetRequestStream())
                {
                    postData.Write(DataToPost, 0, DataToPost.Length);
                    postData.Close();
                }

                request.KeepAlive = false;

                WebResponse response = null;
                // With Retries 2 the loop runs at retryCount 2, 1 and 0: the first pass sends the
                // request written above, later passes rebuild it, and after a third failure
                // retryCount is -1 and response stays null.
                while (retryCount >= 0)
                {
                    try
                    {
                        // Copies method, headers, protocol, proxy and certificate callback from
                        // the spent request and writes the body again.
                        if (retryCount < Credential.Retries)
                        {
                            HttpWebRequest spentRequest = request;
                            request = (HttpWebRequest)WebRequest.Create(URL);
                            request.ServerCertificateValidationCallback = spentRequest.ServerCertificateValidationCallback;
                            request.ProtocolVersion = spentRequest.ProtocolVersion;
                            request.Headers.Add("Authorization", spentRequest.Headers["Authorization"]);
                            request.Method = spentRequest.Method;
                            request.ContentType = spentRequest.ContentType;
                            request.Proxy = spentRequest.Proxy;
                            request.KeepAlive = false;
                            using (Stream postData = request.GetRequestStream())
                            {
                                postData.Write(DataToPost, 0, DataToPost.Length);
                            }
                        }
                        response = request.GetResponse();
                        break;
                    }
                    catch (WebException e)
                    {
                        // Trust failures and 401 answers would fail the same way on retry, so they
                        // return at once.
                        if (e.Status == WebExceptionStatus.TrustFailure || (e.Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized))
                        {
                            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, e.Message, Logger.LogLevel.WARN, Logger.LogType.BOTH);
                            return "[ERROR-UPLOAD] {" + e.Message + "}";
                        }
                        else
                        {
                            retryCount--;
                            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Retry " + (Credential.Retries - retryCount) + " after exception: " + Environment.NewLine +
                                "{" + Environment.NewLine + e.ToString() + Environment.NewLine + "}", Logger.LogLevel.WARN, Logger.LogType.BOTH);
                        }
                    }
                    catch (Exception e)
                    {
                        retryCount--;
                        CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Retry " + (Credential.Retries - retryCount) + " after exception: " + Environment.NewLine +
                            "{" + Environment.NewLine + e.ToString() + Environment.NewLine + "}", Logger.LogLevel.WARN, Logger.LogType.BOTH);
                    }
                }

                // When all retries fail the response stays null, and the failure is marked like the
                // others, so the caller does not count it as an upload.
                if (response != null)
                {
                    StreamReader srResponse = new StreamReader(response.GetResponseStream());
                    serverResponse = srResponse.ReadToEnd();

                    response.Close();
                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Upload: [DATA-LENGTH|" + DataToPost.Length.ToString("#,##0").Trim() + "] [CONTENT-TYPE|" + request.ContentType + "]", Logger.LogLevel.DEBUG, Logger.LogType.FILELOG);
                }
                else
                {
                    serverResponse = "[ERROR-UPLOAD] {no response}";
                }
                return serverResponse;
            }
            catch (Exception ex)
            {
                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Error uploading data: " + Environment.NewLine + "{" + Environment.NewLine + ex.ToString() + Environment.NewLine + "}", Logger.LogLevel.WARN, Logger.LogType.BOTH);
                return "[ERROR-UPLOAD] {" + ex.ToString() + "}";
            }
            finally
            {
                // Cleared on every exit so the next upload never sees this credential's
                // fingerprint.
                serverSslCertSha1Fingerprint = null;
            }
        }

        /// <summary>
        /// Archive form: an empty name sends the file to the Archive folder with a .txt extension.
        /// </summary>
        private static string WriteToFile(Config.SyncConfig BaseSyncConfig, byte[] DataToStore)
        {
            return WriteToFile(BaseSyncConfig, DataToStore, "");
        }

        /// <summary>
        /// The default extension matters only for generated names; a given name keeps its own.
        /// </summary>
        private static string WriteToFile(Config.SyncConfig BaseSyncConfig, byte[] DataToStore, string Filename)
        {
            return WriteToFile(BaseSyncConfig, DataToStore, Filename, ".txt");
        }

        /// <summary>
        /// Writes the bytes, replacing any existing file, and returns the full path. A blank
        /// Filename builds Archive\type_config_yyyy-MM-dd_HHmmss plus the extension under the data
        /// path from LastActionTimeStamp, which must be set. A given name starting neither with a
        /// backslash nor with a drive such as C:\ is placed under the data path.
        /// </summary>
        private static string WriteToFile(Config.SyncConfig BaseSyncConfig, byte[] DataToStore, string Filename, string Fileextension)
        {
            // Adds the missing dot, so 'gzip' becomes '.gzip'.
            if (!string.IsNullOrWhiteSpace(Fileextension) && Fileextension.Length > 0 && Fileextension.Substring(0, 1) != ".")
            {
                Fileextension = "." + Fileextension;
            }
            if (Filename.Trim().Length == 0)
            {
                string Path = GetDataPath("\\Archive");
                if (!Directory.Exists(Path))
                {
                    Directory.CreateDirectory(Path);
                }
                Filename = Path + "\\" + BaseSyncConfig.SyncType.ToString() + "_" + BaseSyncConfig.Name + "_" + BaseSyncConfig.LastActionTimeStamp.Value.ToString("yyyy-MM-dd") + "_" + BaseSyncConfig.LastActionTimeStamp.Value.ToString("HHmmss") + Fileextension;
            }
            else
            {
                // A name starting with a backslash or with a drive is kept; anything else is
                // treated as relative to the data path.
                if (Filename.Substring(0, 1) != "\\" && Filename.Substring(1, 2) != ":\\")
                {
                    Filename = GetDataPath("\\" + Filename);
                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Filename changed to: " + Filename, Logger.LogLevel.DEBUG, Logger.LogType.FILELOG);
                }
                string Path = System.IO.Path.GetDirectoryName(Filename);
                if (!Directory.Exists(Path))
                {
                    Directory.CreateDirectory(Path);
                }
            }
            if (File.Exists(Filename))
            {
                File.Delete(Filename);
            }
            FileStream fs = new FileStream(Filename, FileMode.Create, FileAccess.Write);
            fs.Write(DataToStore, 0, DataToStore.Length);
            fs.Flush();
            fs.Close();

            return Filename;
        }

        /// <summary>
        /// Used only for the log line; the negative codes are logged as they are.
        /// </summary>
        private static long GetFileSize(string Filename)
        {
            if (string.IsNullOrWhiteSpace(Filename))
            {
                return -1;                          //no file name
            }

            if (!File.Exists(Filename))
            {
                return -2;                          //file does not exist
            }

            FileInfo fileInfo = new FileInfo(Filename);
            return fileInfo.Length;
        }

        /// <summary>
        /// Deletes top-level files in the folder whose last access time is more than Age days old;
        /// subfolders are untouched. A file that cannot be deleted is logged and skipped. With Age
        /// 7 at noon, files last accessed before noon seven days earlier are removed.
        /// </summary>
        public static void DeleteOldFiles(string DeleteInPath, int Age)
        {
            if (!Directory.Exists(DeleteInPath))
            {
                return;
            }

            if (Age <= 0)
            {
                return;
            }

            if (LastFileDeletion != null)
            {
                // Within two hours of the recorded time both folders are skipped.
                if (LastFileDeletion.Value.AddHours(2) > DateTime.Now)
                {
                    return;
                }
            }

            DateTime ag = DateTime.Now.AddDays(0 - Age);
            string[] Files = Directory.GetFiles(DeleteInPath);
            int Sum = 0;
            for (int i = 0; i < Files.Length; i++)
            {
                FileInfo fi = new FileInfo(Files[i]);
                if (fi.LastAccessTime < ag)
                {
                    try
                    {
                        fi.Delete();
                        Sum++;
                        CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Delete File: " + fi.FullName, Logger.LogLevel.DEBUG, Logger.LogType.FILELOG);
                    }
                    catch
                    {
                        CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Skip File: " + fi.FullName, Logger.LogLevel.WARN, Logger.LogType.FILELOG);
                    }
                }
            }

            if (Sum > 0)
            {
                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Files deleted in [" + DeleteInPath + "]: " + Sum.ToString().Trim(), Logger.LogLevel.INFO, Logger.LogType.FILELOG);
            }
        }

        /// <summary>
        /// Trace helper active only with advanced trace logs: writes the list, one entry per line,
        /// to Logs\type_config_addon_date_time.log under the data path. Two calls with the same
        /// addon in the same second overwrite each other.
        /// </summary>
        private static void LogArrayLists(Config.SyncConfig ConfigObject, ArrayList ListToLog, string FilenameAddon)
        {
            if (ConfigObject == null)
            {
                return;
            }

            if (!DirSyncConfig.Options.AdvancedTraceLogs)
            {
                return;
            }

            if (ListToLog == null)
            {
                return;
            }

            if (ListToLog.Count == 0)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(FilenameAddon))
            {
                FilenameAddon = "Attributes";
            }

            string Filename = "Logs\\" + ConfigObject.SyncType.ToString() + "_" + ConfigObject.Name + "_" + FilenameAddon + "_" +
                DateTime.Now.ToString("yyyy-MM-dd") +
                "_" + DateTime.Now.ToString("HHmmss") + ".log";
            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Log list to file: " + Filename, Logger.LogLevel.TRACE, Logger.LogType.FILELOG);

            Stream ps = ArrayListToStream(ListToLog);
            byte[] dataToStore = new byte[ps.Length];
            ps.Position = 0;
            ps.Read(dataToStore, 0, (int)ps.Length);
            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Bytes to write: " + dataToStore.Length.ToString("#,##0"), Logger.LogLevel.DEBUG, Logger.LogType.FILELOG);

            WriteToFile(ConfigObject, dataToStore, Filename);
        }

        /// <summary>
        /// Formats each entry as its index with thousands grouping, a tab and the key, then hands
        /// the lines to LogArrayLists.
        /// </summary>
        private static void LogSortedLists(Config.SyncConfig ConfigObject, SortedList<string, int> ListToLog, string FilenameAddon)
        {
            if (ConfigObject == null)
            {
                return;
            }

            if (!DirSyncConfig.Options.AdvancedTraceLogs)
            {
                return;
            }

            if (ListToLog == null)
            {
                return;
            }

            if (ListToLog.Count == 0)
            {
                return;
            }

            ArrayList LogList = new ArrayList();
            for (int i = 0; i < ListToLog.Count; i++)
            {
                LogList.Add(ListToLog.Values[i].ToString("#,###,###,##0") + "\t" + ListToLog.Keys[i]);
            }

            LogArrayLists(ConfigObject, LogList, FilenameAddon);
        }

        /// <summary>
        /// Builds the ManagedMail lines: for each active entry with a primary address a DIR line
        /// and optional MAP, PROFILE, P13N and UCFG lines, then the same set for each alias, and
        /// finally one DOMAIN line per collected domain. It also fills DirSyncInfo and the
        /// Statistics report. Include-file lines follow, then the end marker ('++++' by default);
        /// an empty result returns null.
        /// </summary>
        private static ArrayList GetMapFileEntries(Config.SyncConfig CurrentConfig, ref List<DravotecActiveDirectoryItem> ActiveDirectoryUserEntries, ArrayList DomainList, string[] Separators, string CustomerNumber, string EOFMarker)
        {
            DirSyncInfo = new DirSyncInformation(CurrentConfig.CustomerNumber, URLServiceType.rmx);

            ArrayList Result = new ArrayList();
            SortedList<string, int> AddressSorter = new SortedList<string, int>();
            SortedList<string, int> ProfileSorter = new SortedList<string, int>();

            for (int i = 0; i < ActiveDirectoryUserEntries.Count; i++)
            {
                DravotecActiveDirectoryItem ActiveDirectoryItem = ActiveDirectoryUserEntries[i];

                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "DistinguishedName: " + ActiveDirectoryItem.DistinguishedName,
                    Logger.LogLevel.TRACE, Logger.LogType.FILELOG);

                if (!string.IsNullOrWhiteSpace(ActiveDirectoryItem.MailAddress))
                {
                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Item is deactivated: " + ActiveDirectoryItem.MailAddress +
                        " [" + ActiveDirectoryItem.IsDeactivated.ToString() + "]",
                        Logger.LogLevel.TRACE, Logger.LogType.FILELOG);

                    if (!ActiveDirectoryItem.IsDeactivated)
                    {
                        // AddMeasures tallies per-entry figures into AddressSorter, which is only
                        // logged below.
                        ActiveDirectoryItem.AddMeasures(AddressSorter);

                        DirSyncInfo.Statistics.NumberOfValidEMailAddresses++;
                        DirSyncInfo.Statistics.CountCostCenter(ActiveDirectoryItem.BillingCode);
                        if (ActiveDirectoryItem.IsGroup)
                        {
                            DirSyncInfo.Statistics.NumberOfValidGroups++;
                        }

                        // Built once per entry as comma-joined JSON pairs and reused on the
                        // primary line and on every alias line.
                        string personalisation = "";
                        string configuration = "";

                        CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Create MapFileEntry for: " + ActiveDirectoryItem.DigestRecipientAddress +
                            "[PRIMARY=" + ActiveDirectoryItem.MailAddress + "]" +
                            " [ALIASES=" + ActiveDirectoryItem.AliasAddresses.Count + "]",
                            Logger.LogLevel.TRACE, Logger.LogType.FILELOG);

                        if (ActiveDirectoryItem.Personalisation != null)
                        {
                            for (int i1 = 0; i1 < ActiveDirectoryItem.Personalisation.Count; i1++)
                            {
                                if (((P13N)ActiveDirectoryItem.Personalisation[i1]).FieldName.Trim().Length == 0)
                                {
                                    continue;
                                }
                                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "P13N Entry: " + ((P13N)ActiveDirectoryItem.Personalisation[i1]).FieldName +
                                    " -> " + ((P13N)ActiveDirectoryItem.Personalisation[i1]).Content, Logger.LogLevel.TRACE, Logger.LogType.FILELOG);
                                if (personalisation.Length > 0)
                                {
                                    personalisation = personalisation + Separators[3];
                                }

                                personalisation = personalisation + BuildJsonKeyValuePair((P13N)ActiveDirectoryItem.Personalisation[i1], Separators[2]);
                            }
                        }
                        if (ActiveDirectoryItem.UserConfiguration != null)
                        {
                            for (int i2 = 0; i2 < ActiveDirectoryItem.UserConfiguration.Count; i2++)
                            {
                                if (((P13N)ActiveDirectoryItem.UserConfiguration[i2]).FieldName.Trim().Length == 0)
                                {
                                    continue;
                                }
                                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "UCFG Entry: " + ((P13N)ActiveDirectoryItem.UserConfiguration[i2]).FieldName +
                                    " -> " + ((P13N)ActiveDirectoryItem.UserConfiguration[i2]).Content, Logger.LogLevel.TRACE, Logger.LogType.FILELOG);

                                if (configuration.Length > 0)
                                {
                                    configuration = configuration + Separators[3];
                                }
                                configuration = configuration + BuildJsonKeyValuePair((P13N)ActiveDirectoryItem.UserConfiguration[i2], Separators[2]);
                            }
                        }

                        Result.Add(CustomerNumber + Separators[0] + ActiveDirectoryItem.Domain + Separators[1] +
                            "DIR:" + Separators[1] + ActiveDirectoryItem.MailAddress);

                        #region MAP - Mapping for secondary recipients
                        // The primary address gets a MAP line only when it has a different digest
                        // recipient and digest sending is on.
                        if (ActiveDirectoryItem.MailAddress != ActiveDirectoryItem.DigestRecipientAddress && ActiveDirectoryItem.SendDigestToGroupManager)
                        {
                            string mapDomain = ActiveDirectoryItem.GetDomain(ActiveDirectoryItem.MailAddress);
                            if (!ActiveDirectoryItem.DisableDigestMapping)
                            {
                                Result.Add(CustomerNumber + Separators[0] + mapDomain + Separators[1] + "MAP:" + Separators[1] +
                                    ActiveDirectoryItem.MailAddress + Separators[1] + ActiveDirectoryItem.DigestRecipientAddress);
                            }
                        }
                        #endregion

                        #region PROFILE
                        if (ActiveDirectoryItem.ProfileName.Length > 0)
                        {
                            // Counted once per address, so an entry with two aliases adds three
                            // assigned profiles.
                            DirSyncInfo.Statistics.NumberOfAssignedProfiles = ProfileCounter(ActiveDirectoryItem.ProfileName, (int)DirSyncInfo.Statistics.NumberOfAssignedProfiles, ProfileSorter);

                            Result.Add(
                            CustomerNumber + Separators[0] +
                            ActiveDirectoryItem.Domain + Separators[1]
                            + "PROFILE:" + Separators[1]
                            + ActiveDirectoryItem.MailAddress + Separators[1] +
                            ActiveDirectoryItem.ProfileName.ToLower());
                        }
                        #endregion

                        #region P13N
                        if (personalisation.Length > 0)
                        {
                            Result.Add(CustomerNumber + Separators[0] + ActiveDirectoryItem.Domain + Separators[1] + "P13N:" + Separators[1] + ActiveDirectoryItem.MailAddress + Separators[1]
                                + CommonFunctions.GetDelimiters(CommonFunctions.Alignment.LEFT, jsonStringDelimiter)
                                + personalisation + CommonFunctions.GetDelimiters(CommonFunctions.Alignment.RIGHT, jsonStringDelimiter));
                        }
                        #endregion

                        #region UCFG
                        if (configuration.Length > 0)
                        {
                            Result.Add(CustomerNumber + Separators[0] + ActiveDirectoryItem.Domain + Separators[1] + "UCFG:" + Separators[1] + ActiveDirectoryItem.MailAddress + Separators[1]
                                + CommonFunctions.GetDelimiters(CommonFunctions.Alignment.LEFT, jsonStringDelimiter)
                                + configuration + CommonFunctions.GetDelimiters(CommonFunctions.Alignment.RIGHT, jsonStringDelimiter));
                        }
                        #endregion

                        #region Alias Entries
                        for (int j = 0; j < ActiveDirectoryItem.AliasAddresses.Count; j++)
                        {
                            // Empty aliases are skipped and not counted.
                            if (((string)ActiveDirectoryItem.AliasAddresses[j]).Length != 0)
                            {
                                DirSyncInfo.Statistics.NumberOfValidAliasAddresses++;

                                string AliasAddress = (string)ActiveDirectoryItem.AliasAddresses[j];
                                string CurrentDomain = ActiveDirectoryItem.GetDomain(AliasAddress);
                                Result.Add(CustomerNumber + Separators[0] + CurrentDomain + Separators[1] + "DIR:" + Separators[1] + AliasAddress);

                                // Alias MAP lines depend only on DisableDigestMapping and point at
                                // DigestRecipientAddress, without the SendDigestToGroupManager
                                // test used for the primary address.
                                if (!ActiveDirectoryItem.DisableDigestMapping)
                                {
                                    Result.Add(CustomerNumber + Separators[0] + CurrentDomain + Separators[1] + "MAP:" + Separators[1] + AliasAddress + Separators[1] + ActiveDirectoryItem.DigestRecipientAddress);
                                }

                                if (ActiveDirectoryItem.ProfileName.Length > 0)
                                {
                                    DirSyncInfo.Statistics.NumberOfAssignedProfiles = ProfileCounter(ActiveDirectoryItem.ProfileName, (int)DirSyncInfo.Statistics.NumberOfAssignedProfiles, ProfileSorter);
                                    Result.Add(CustomerNumber + Separators[0] + CurrentDomain + Separators[1] + "PROFILE:" + Separators[1] + AliasAddress + Separators[1] + ActiveDirectoryItem.ProfileName.ToLower());
                                }

                                if (personalisation.Length > 0)
                                {
                                    Result.Add(
                                        CustomerNumber + Separators[0] +
                                        CurrentDomain + Separators[1] +
                                        "P13N:" + Separators[1] +
                                        AliasAddress + Separators[1] +
                                        CommonFunctions.GetDelimiters(CommonFunctions.Alignment.LEFT, jsonStringDelimiter) +
                                        personalisation + CommonFunctions.GetDelimiters(CommonFunctions.Alignment.RIGHT, jsonStringDelimiter));
                                }

                                if (configuration.Length > 0)
                                {
                                    Result.Add(CustomerNumber + Separators[0] + CurrentDomain + Separators[1] + "UCFG:" + Separators[1] + AliasAddress + Separators[1] +
                                        CommonFunctions.GetDelimiters(CommonFunctions.Alignment.LEFT, jsonStringDelimiter) +
                                        configuration + CommonFunctions.GetDelimiters(CommonFunctions.Alignment.RIGHT, jsonStringDelimiter));
                                }
                            }
                        }
                        #endregion
                    }
                }
            }

            #region Domain
            // Domains are trimmed and lower-cased only when written.
            for (int i = 0; i < DomainList.Count; i++)
            {
                string Domain = ((string)DomainList[i]).Trim().ToLower();
                if (Domain.Length != 0)
                {
                    DirSyncInfo.Statistics.NumberOfValidDomains++;
                    Result.Add(CustomerNumber + Separators[0] + Domain + Separators[1] + "DOMAIN:" + Separators[1] + Domain);
                }
            }
            #endregion

            // Included lines come before the end marker.
            Result = IncludeDataFile(Result, CurrentConfig.IncludeFileName);

            #region EOF
            // The marker is added whenever anything was produced, including included lines alone.
            if (Result.Count > 0)
            {
                Result.Add(EOFMarker.Length == 0 ? "++++" : EOFMarker);
            }
            #endregion

            #region Statistic
            // Distinct profile names, counted case-insensitively by ProfileCounter.
            DirSyncInfo.Statistics.NumberOfProfiles = ProfileSorter.Count;
            DirSyncInfo.Statistics.CreationTimeStamp = DateTime.Now;

            string strLog = "STATISTICS: ADDRESSES[" + DirSyncInfo.Statistics.NumberOfValidEMailAddresses + "] " +
                "ALIASES[" + DirSyncInfo.Statistics.NumberOfValidAliasAddresses + "] " +
                "DOMAINS[" + DirSyncInfo.Statistics.NumberOfValidDomains + "] " +
                "ASSIGNED-PROFILES[" + DirSyncInfo.Statistics.NumberOfAssignedProfiles + "] " +
                "PROFILES[" + DirSyncInfo.Statistics.NumberOfProfiles + "]";
            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, strLog, Logger.LogLevel.INFO, Logger.LogType.FILELOG);

            strLog = "AD-STATISTICS: ";
            for (int i = 0; i < AddressSorter.Count; i++)
            {
                strLog = strLog + AddressSorter.Keys[i] + "[" + AddressSorter.Values[i] + "] ";
            }
            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, strLog, Logger.LogLevel.INFO, Logger.LogType.FILELOG);

            string stat = "Number of valid Addresses        : " + DirSyncInfo.Statistics.NumberOfValidEMailAddresses + Environment.NewLine;
            stat = stat + "Number of valid Alias-Addresses  : " + DirSyncInfo.Statistics.NumberOfValidAliasAddresses + Environment.NewLine;
            stat = stat + "Number of valid Groups           : " + DirSyncInfo.Statistics.NumberOfValidGroups + Environment.NewLine;
            stat = stat + "Number of valid Domains          : " + DirSyncInfo.Statistics.NumberOfValidDomains + Environment.NewLine;
            stat = stat + "Number of assigned Profiles      : " + DirSyncInfo.Statistics.NumberOfAssignedProfiles + Environment.NewLine;
            stat = stat + "Number of Profiles               : " + DirSyncInfo.Statistics.NumberOfProfiles + Environment.NewLine;
            stat = stat + "Creation-Time-Stamp              : " + DirSyncInfo.Statistics.CreationTimeStamp.Value.ToLongDateString() +
                  "  -  " + DirSyncInfo.Statistics.CreationTimeStamp.Value.ToLongTimeString();
            // Filed under the base config's sync type, which is the key Run uses for the rest of
            // the report.
            AddToStatistics(Statistics, baseSyncConfig.SyncType.ToString(), stat);
            #endregion

            if (Result.Count > 0) return Result;
            return null;
        }

        /// <summary>
        /// Builds the Mail2Fax table: a header with 27 fixed columns plus one per P13N field name,
        /// then one row per active entry with a primary address, columns in header order. P13N
        /// columns hold the entry's value in delimiters, or the literal null when it has none.
        /// Include-file lines and the end marker ('#####END#####' by default) follow; a result with
        /// only the header returns null.
        /// </summary>
        private static ArrayList GetMail2FaxEntries(Config.SyncConfig CurrentConfig, ref List<DravotecActiveDirectoryItem> ActiveDirectoryUserEntries, string Separator, string EOFMarker, ArrayList P13NIndex)
        {
            ArrayList Result = new ArrayList();
            Result.Add(BuildHeader(new string[] { "e-mail", "billing-code", "csid", "header", "busy-retries", "error-retries", "resolution", "blacklist", "default-country-code", "default-area-code", "reply-to", "reply-cc", "error-to", "language", "reply-format", "only-attachments", "attach-tiff-to-report", "attach-tiff-to-report-only-if-error", "reply-status-sorting", "prefix-plus-sign-in-fax-number", "customer-no", "client-name", "profile-name", "template-name", "date-format", "time-format", "timezone" }, Separator, defaultSingleDelimiter, P13NIndex));

            for (int i = 0; i < ActiveDirectoryUserEntries.Count; i++)
            {
                DravotecActiveDirectoryItem ActiveDirectoryItem = ActiveDirectoryUserEntries[i];
                if (ActiveDirectoryItem.MailAddress.Trim().Length == 0 || ActiveDirectoryItem.IsDeactivated)
                {
                    continue;
                }

                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "OUT Mail2FaxEntry: " + ActiveDirectoryItem.MailAddress, Logger.LogLevel.TRACE, Logger.LogType.FILELOG);

                String strResult = BuildOutField(ActiveDirectoryItem.MailAddress, defaultSingleDelimiter) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.BillingCode, defaultSingleDelimiter) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.SMSOrFaxCSID, defaultSingleDelimiter) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.Header, defaultSingleDelimiter) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.BusyRetries, defaultSingleDelimiter) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.ErrorRetries, defaultSingleDelimiter) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.Resolution, defaultSingleDelimiter, OutputFieldHandling.EnumToString) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.Blacklist, defaultSingleDelimiter, OutputFieldHandling.EnumToString) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.DefaultCountryCode, defaultSingleDelimiter) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.DefaultAreaCode, defaultSingleDelimiter) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.ReplyTo, defaultSingleDelimiter) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.ReplyCC, defaultSingleDelimiter) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.ErrorTo, defaultSingleDelimiter) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.Language, defaultSingleDelimiter) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.ReplyFormat, defaultSingleDelimiter, OutputFieldHandling.EnumToString) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.OnlyAttachments, defaultSingleDelimiter, OutputFieldHandling.EnumToString) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.AttachTifToReport, defaultSingleDelimiter, OutputFieldHandling.EnumToString) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.AttachTifToReportOnlyIfError, defaultSingleDelimiter, OutputFieldHandling.EnumToString) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.ReplyStatusSorting, defaultSingleDelimiter, OutputFieldHandling.EnumToString) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.AddPlusPrefixToFaxNumber, defaultSingleDelimiter, OutputFieldHandling.EnumToString) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.CustomerNumber, defaultSingleDelimiter) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.ClientName, defaultSingleDelimiter) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.ProfileName, defaultSingleDelimiter) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.TemplateName, defaultSingleDelimiter) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.DateFormat, defaultSingleDelimiter) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.TimeFormat, defaultSingleDelimiter) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.TimeZone, defaultSingleDelimiter);

                if (P13NIndex != null)
                {
                    for (int i1 = 0; i1 < P13NIndex.Count; i1++)
                    {
                        P13N P13NItem = ActiveDirectoryItem.GetP13NItem(ActiveDirectoryItem.Personalisation, (string)P13NIndex[i1]);
                        string Content = P13NItem != null ? P13NItem.Content : "";
                        CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "P13N: " + Content, Logger.LogLevel.TRACE, Logger.LogType.FILELOG);

                        // The row is never empty here, so every P13N column is preceded by a
                        // separator.
                        if (strResult.Length > 0)
                        {
                            strResult = strResult + Separator;
                        }

                        if (!string.IsNullOrEmpty(Content))
                        {
                            strResult = strResult + defaultSingleDelimiter + Content + defaultSingleDelimiter;
                        }
                        else
                        {
                            strResult = strResult + "null";
                        }
                    }
                }

                Result.Add(strResult);
            }
            Result = IncludeDataFile(Result, CurrentConfig.IncludeFileName);

            // More than one line means at least one row or included line beyond the header.
            if (Result.Count > 1)
            {
                Result.Add(EOFMarker.Length == 0 ? "#####END#####" : EOFMarker);
            }

            if (Result.Count >= 2)
            {
                return Result;
            }
            return null;
        }

        /// <summary>
        /// Same layout rules as Mail2Fax with 15 fixed columns and no P13N columns; SMSOrFaxCSID
        /// fills 'sms-id' and RequestStatusReport fills 'status-polling'.
        /// </summary>
        private static ArrayList GetMail2SMSEntries(Config.SyncConfig CurrentConfig, ref List<DravotecActiveDirectoryItem> ActiveDirectoryUserEntries, string Separator, string EOFMarker)
        {
            ArrayList Result = new ArrayList();
            Result.Add(BuildHeader(new string[] { "e-mail", "sms-id", "billing-code", "default-country-code", "sms-source", "max-parts", "e-mail-as-prefix", "language", "customer-no", "replace-with-spaces", "send-as-flash", "status-polling", "report-mail-format", "suppress-first-status-mail", "profile" }, Separator, defaultSingleDelimiter));

            for (int i = 0; i < ActiveDirectoryUserEntries.Count; i++)
            {
                DravotecActiveDirectoryItem ActiveDirectoryItem = ActiveDirectoryUserEntries[i];
                if (ActiveDirectoryItem.MailAddress.Trim().Length == 0 || ActiveDirectoryItem.IsDeactivated)
                {
                    continue;
                }

                String strResult = BuildOutField(ActiveDirectoryItem.MailAddress, defaultSingleDelimiter) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.SMSOrFaxCSID, defaultSingleDelimiter) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.BillingCode, defaultSingleDelimiter) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.DefaultCountryCode, defaultSingleDelimiter) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.SourceFormat, defaultSingleDelimiter, OutputFieldHandling.EnumToString) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.MaxParts, defaultSingleDelimiter, OutputFieldHandling.EnumToString) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.EmailAsPrefix, defaultSingleDelimiter, OutputFieldHandling.EnumToString) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.Language, defaultSingleDelimiter) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.CustomerNumber, defaultSingleDelimiter) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.ReplaceWithSpaces, defaultSingleDelimiter, OutputFieldHandling.EnumToString) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.SendAsFlash, defaultSingleDelimiter, OutputFieldHandling.EnumToString) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.RequestStatusReport, defaultSingleDelimiter, OutputFieldHandling.EnumToString) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.ReportMailFormat, defaultSingleDelimiter, OutputFieldHandling.EnumToString) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.SuppressFirstStatusMail, defaultSingleDelimiter, OutputFieldHandling.EnumToString) + Separator;
                strResult = strResult + BuildOutField(ActiveDirectoryItem.ProfileName, defaultSingleDelimiter);

                Result.Add(strResult);
            }
            Result = IncludeDataFile(Result, CurrentConfig.IncludeFileName);

            if (Result.Count > 1)
            {
                Result.Add(EOFMarker.Length == 0 ? "#####END#####" : EOFMarker);
            }

            if (Result.Count >= 2)
            {
                return Result;
            }
            return null;
        }

        /// <summary>
        /// Builds the FaxInbound table. With a processing option other than NOMATCH, entries whose
        /// normalised number (block, extension or both joined) equals an earlier entry's are
        /// merged: the earlier entry gains the later one's primary address as an alias and the
        /// later one is deactivated. Each active entry with a primary address then yields a row for
        /// its own block, if any, and one per non-empty additional block, all sharing one recipient
        /// list.
        /// </summary>
        private static FunctionResult GetFaxInboundEntries(Config.SyncConfig CurrentConfig, ref List<DravotecActiveDirectoryItem> ActiveDirectoryUserEntries, string Separator, Config.SyncConfig CurrentServiceConfig)
        {
            if ((CurrentServiceConfig.FaxInboundSettings != null) && (CurrentServiceConfig.FaxInboundSettings.Option != Config.FaxInboundOptions.ProcessingOptions.NOMATCH))
            {
                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "FaxInbound: [OPTIONS:" + CurrentServiceConfig.FaxInboundSettings.Option.ToString() + "]" +
                    " [ERRORHANDLING:" + CurrentServiceConfig.FaxInboundSettings.ErrorHandling + "]" +
                    " [MAXLENGTH:" + CurrentServiceConfig.FaxInboundSettings.MaximumEMailLength + "]",
                    Logger.LogLevel.DEBUG, Logger.LogType.FILELOG);

                SortedList<string, int> normalisedNumbers = new SortedList<string, int>();
                for (int i = 0; i < ActiveDirectoryUserEntries.Count; i++)
                {
                    string Number = "";
                    int Index = 0;
                    DravotecActiveDirectoryItem ActiveDirectoryItem = ActiveDirectoryUserEntries[i];
                    if (ActiveDirectoryItem.IsDeactivated)
                    {
                        continue;
                    }

                    switch (CurrentServiceConfig.FaxInboundSettings.Option)
                    {
                        case Config.FaxInboundOptions.ProcessingOptions.BLOCKNUMBER:
                            Number = ActiveDirectoryItem.BlockName;
                            break;
                        case Config.FaxInboundOptions.ProcessingOptions.EXTENSION:
                            Number = ActiveDirectoryItem.Extension;
                            break;
                        case Config.FaxInboundOptions.ProcessingOptions.BLOCKEXTENSION:
                            Number = ActiveDirectoryItem.BlockName + ActiveDirectoryItem.Extension;
                            break;
                        case Config.FaxInboundOptions.ProcessingOptions.NOMATCH:
                        default:
                            Number = ""; continue;
                    }
                    // Matching uses digits only, so '12-34' and '1234' count as the same number.
                    Number = NormalisePhoneNumber(Number);

                    if (string.IsNullOrWhiteSpace(Number))
                    {
                        continue;
                    }
                    // If entries 0 and 3 both give '1234', entry 0 gains entry 3's primary address
                    // as an alias and entry 3 is deactivated and gets no row.
                    if (normalisedNumbers.TryGetValue(Number, out Index))
                    {
                        if (Index >= 0 && Index < ActiveDirectoryUserEntries.Count)
                        {
                            ActiveDirectoryUserEntries[Index].AddAliasAddress(ActiveDirectoryItem.MailAddress, CommonFunctions.ValidationLevel.NONE);
                            ActiveDirectoryUserEntries[i].IsDeactivated = true;
                        }
                    }
                    else
                    {
                        normalisedNumbers.Add(Number, i);
                    }
                }
            }

            FunctionResult Result = new FunctionResult();
            Result.ResultList = new ArrayList();
            Result.ResultList.Add(BuildHeader(new string[] { "block-name", "recipients", "user-number", "extension", "profile", "billing-code", "document-format", "fax-id",
                                                                       "language", "active", "comment" }, Separator, defaultSingleDelimiter));

            string strResult = "";
            for (int i = 0; i < ActiveDirectoryUserEntries.Count; i++)
            {
                DravotecActiveDirectoryItem ActiveDirectoryItem = ActiveDirectoryUserEntries[i];
                if (ActiveDirectoryItem == null)
                {
                    CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "AD-Entry == NULL", Logger.LogLevel.DEBUG, Logger.LogType.FILELOG);
                    continue;
                }

                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "FaxInbound: [MAIL:" + ActiveDirectoryItem.MailAddress + "] [BLOCKNAME:" + ActiveDirectoryItem.BlockName + "]",
                    Logger.LogLevel.TRACE, Logger.LogType.FILELOG);

                if (ActiveDirectoryItem.MailAddress.Trim().Length == 0 || ActiveDirectoryItem.IsDeactivated)
                {
                    continue;
                }

                // An overhead of 4 bytes per address feeds the length estimate; recipients are
                // always comma-joined, whatever the row separator.
                FunctionResult RecipientResult = ConcatenateAddresses(ActiveDirectoryItem, CurrentServiceConfig.FaxInboundSettings, 4, commaSeparator);
                // Entries with a blank block name get no main row, though their additional blocks
                // may still produce rows.
                if (ActiveDirectoryItem.BlockName.Trim().Length > 0)
                {
                    strResult = BuildOutField(ActiveDirectoryItem.BlockName, defaultSingleDelimiter) + Separator;
                    strResult = strResult + BuildOutField(RecipientResult.ResultString, defaultSingleDelimiter) + Separator;
                    strResult = strResult + BuildOutField(ActiveDirectoryItem.UserNumber, defaultSingleDelimiter) + Separator;
                    strResult = strResult + BuildOutField(ActiveDirectoryItem.Extension, defaultSingleDelimiter) + Separator;
                    strResult = strResult + BuildOutField(ActiveDirectoryItem.ProfileName, defaultSingleDelimiter) + Separator;
                    strResult = strResult + BuildOutField(ActiveDirectoryItem.BillingCode, defaultSingleDelimiter) + Separator;
                    strResult = strResult + BuildOutField(ActiveDirectoryItem.DocumentFormat, defaultSingleDelimiter, OutputFieldHandling.EnumToString) + Separator;
                    strResult = strResult + BuildOutField(ActiveDirectoryItem.SMSOrFaxCSID, defaultSingleDelimiter) + Separator;
                    strResult = strResult + BuildOutField(ActiveDirectoryItem.Language, defaultSingleDelimiter) + Separator;
                    strResult = strResult + BuildOutField(ActiveDirectoryItem.Active, defaultSingleDelimiter, OutputFieldHandling.EnumToString) + Separator;
                    strResult = strResult + BuildOutField(ActiveDirectoryItem.Comment, defaultSingleDelimiter);

                    Result.ResultList.Add(strResult);
                }

                if (ActiveDirectoryItem.AdditionalFaxInboundNumberBlocks != null)
                {
                    for (int i1 = 0; i1 < ActiveDirectoryItem.AdditionalFaxInboundNumberBlocks.Count; i1++)
                    {
                        if (!ActiveDirectoryItem.AdditionalFaxInboundNumberBlocks.Values[i1].IsEmpty)
                        {
                            if (ActiveDirectoryItem.AdditionalFaxInboundNumberBlocks.Values[i1].BlockName.Trim().Length > 0)
                            {
                                strResult = BuildOutField(ActiveDirectoryItem.AdditionalFaxInboundNumberBlocks.Values[i1].BlockName, defaultSingleDelimiter) + Separator;
                                strResult = strResult + BuildOutField(RecipientResult.ResultString, defaultSingleDelimiter) + Separator;
                                strResult = strResult + BuildOutField(ActiveDirectoryItem.AdditionalFaxInboundNumberBlocks.Values[i1].UserNumber, defaultSingleDelimiter) + Separator;
                                strResult = strResult + BuildOutField(ActiveDirectoryItem.AdditionalFaxInboundNumberBlocks.Values[i1].Extension, defaultSingleDelimiter) + Separator;
                                strResult = strResult + BuildOutField(ActiveDirectoryItem.ProfileName, defaultSingleDelimiter) + Separator;
                                strResult = strResult + BuildOutField(ActiveDirectoryItem.BillingCode, defaultSingleDelimiter) + Separator;
                                strResult = strResult + BuildOutField(ActiveDirectoryItem.DocumentFormat, defaultSingleDelimiter, OutputFieldHandling.EnumToString) + Separator;
                                strResult = strResult + BuildOutField(ActiveDirectoryItem.AdditionalFaxInboundNumberBlocks.Values[i1].CSID, defaultSingleDelimiter) + Separator;
                                strResult = strResult + BuildOutField(ActiveDirectoryItem.Language, defaultSingleDelimiter) + Separator;
                                strResult = strResult + BuildOutField(ActiveDirectoryItem.Active, defaultSingleDelimiter, OutputFieldHandling.EnumToString) + Separator;
                                strResult = strResult + BuildOutField(ActiveDirectoryItem.Comment, defaultSingleDelimiter);
                                Result.ResultList.Add(strResult);
                            }
                        }
                    }
                }
                // Errors are collected per entry with its block and extension; Run uses them for
                // DROPFILE handling and the report mail.
                if (RecipientResult.HasErrors)
                {
                    Result.AddErrorLine(string.Format("{2} [BLOCK:{0}] [EXTENSION:{1}]", ActiveDirectoryItem.BlockName, ActiveDirectoryItem.Extension, RecipientResult.ErrorMessage));
                }
            }

            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "FaxInbound: [ENTRIES:" + Result.ResultList.Count + "]", Logger.LogLevel.DEBUG, Logger.LogType.FILELOG);

            Result.ResultList = IncludeDataFile(Result.ResultList, CurrentConfig.IncludeFileName);

            if (Result.ResultList.Count > 1)
            {
                Result.ResultList.Add(CurrentServiceConfig.EOFMarker.Length == 0 ? "#####END#####" : CurrentServiceConfig.EOFMarker);
            }

            // Only a header and nothing else means no upload, which Run sees as a null list.
            if (Result.ResultList.Count < 2)
            {
                Result.ResultList = null;
            }

            return Result;
        }

        /// <summary>
        /// Writes one unquoted line per active entry that has both a user id and a primary address:
        /// user id, address, CSID and billing code, with every occurrence of the separator removed
        /// from the values so fields cannot split. There is no header and no end marker; an empty
        /// result returns null.
        /// </summary>
        private static ArrayList GetUserMailRefEntries(Config.SyncConfig CurrentConfig, ref List<DravotecActiveDirectoryItem> ActiveDirectoryUserEntries, string Separator, string CustomerNumber)
        {
            ArrayList Result = new ArrayList();

            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "UserMailReferenceDump / DataEntries: " + ActiveDirectoryUserEntries.Count, Logger.LogLevel.TRACE, Logger.LogType.FILELOG);
            for (int i = 0; i < ActiveDirectoryUserEntries.Count; i++)
            {
                DravotecActiveDirectoryItem ActiveDirectoryItem = ActiveDirectoryUserEntries[i];
                if (ActiveDirectoryItem.MailAddress.Length == 0 || ActiveDirectoryItem.UserId.Length == 0 || ActiveDirectoryItem.IsDeactivated)
                {
                    continue;
                }

                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "UserMailReferenceDump / DataEntry: " + ActiveDirectoryItem.UserId + Separator + ActiveDirectoryItem.MailAddress, Logger.LogLevel.TRACE, Logger.LogType.FILELOG);

                string strResult = ActiveDirectoryItem.UserId.Replace(Separator, "") + Separator;
                strResult = strResult + ActiveDirectoryItem.MailAddress.Replace(Separator, "") + Separator;
                strResult = strResult + ActiveDirectoryItem.SMSOrFaxCSID.Replace(Separator, "") + Separator;
                strResult = strResult + ActiveDirectoryItem.BillingCode.Replace(Separator, "");

                Result.Add(strResult);
            }
            Result = IncludeDataFile(Result, CurrentConfig.IncludeFileName);
            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "UserMailReferenceDump / DataEntries to Upload: " + Result.Count, Logger.LogLevel.TRACE, Logger.LogType.FILELOG);

            if (Result.Count != 0) return Result;
            return null;
        }

        /// <summary>
        /// Appends Content and a newline to the text under Key, creating the key on first use.
        /// </summary>
        private static void AddToStatistics(SortedList<string, string> StatisticList, string Key, string Content)
        {
            if (StatisticList.ContainsKey(Key))
            {
                StatisticList[Key] = StatisticList[Key] + Content + Environment.NewLine;
            }
            else
            {
                StatisticList.Add(Key, Content + Environment.NewLine);
            }
        }

        /// <summary>
        /// Writes the field name inside double-quote delimiters, the separator, then the content
        /// inside the P13N item's own delimiters after SpecialFilter escapes its double quotes.
        /// </summary>
        private static string BuildJsonKeyValuePair(P13N item, string separator)
        {
            return CommonFunctions.GetDelimiters(CommonFunctions.Alignment.LEFT, Config.TypeOfDelimiters.DOUBLEQUOTES) + item.FieldName + CommonFunctions.GetDelimiters(CommonFunctions.Alignment.RIGHT, Config.TypeOfDelimiters.DOUBLEQUOTES)
                                + separator
                                + item.LeftDelimiter
                                + SpecialFilter(item.Content) + item.RightDelimiter;
        }

        /// <summary>
        /// leaveOpen true keeps ms usable after Close, which writes the final gzip block; the
        /// returned stream stays positioned at its end, which ToArray ignores.
        /// </summary>
        public static MemoryStream Compress(byte[] buffer)
        {
            MemoryStream ms = new MemoryStream();
            GZipStream compressedzipStream = new GZipStream(ms, CompressionMode.Compress, true);
            compressedzipStream.Write(buffer, 0, buffer.Length);
            compressedzipStream.Close();
            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, "Compress: [BUFFER-LENGTH|" + buffer.Length.ToString("#,##0").Trim() + "] [STREAM-LENGTH|" + ms.Length.ToString("#,##0").Trim() + "]", Logger.LogLevel.DEBUG, Logger.LogType.FILELOG);
            return ms;
        }

        public static string GetDataPath()
        {
            return GetDataPath("");
        }

        /// <summary>
        /// Picks the base folder: the application root, the application data path when that option
        /// is on, and the custom path when set and either existing or creatable. A custom path that
        /// cannot be created is cleared in CalvoTor so later calls skip it. AdditionalPath is
        /// appended as is, so callers pass it with a leading backslash, as in '\Logs'.
        /// </summary>
        public static string GetDataPath(string AdditionalPath)
        {
            string Result = CalvoTor.ApplicationRootPath;
            if (CalvoTor.UseApplicationDataPath)
            {
                Result = CalvoTor.ApplicationDataPath;
            }

            if (!string.IsNullOrWhiteSpace(CalvoTor.CustomDataPath))
            {
                if (!Directory.Exists(CalvoTor.CustomDataPath))
                {
                    try
                    {
                        Directory.CreateDirectory(CalvoTor.CustomDataPath);
                    }
                    catch (Exception)
                    {
                        // a path that cannot be created is cleared below
                    }
                }

                if (!Directory.Exists(CalvoTor.CustomDataPath))
                {
                    CalvoTor.CustomDataPath = "";
                }

                else
                {
                    Result = CalvoTor.CustomDataPath;
                }
            }
            return Result + AdditionalPath;
        }

        /// <summary>
        /// Hashes the stream from its current position to the end with the imported MD5 type and
        /// returns its FingerPrint without hyphens, in lower case; the stream is left at its end.
        /// </summary>
        public static string ComputeMD5(Stream DataStream)
        {
            MemoryStream ms = new MemoryStream();
            DataStream.CopyTo(ms);
            byte[] dataBytes = ms.ToArray();

            MD5 md5 = new MD5();
            md5.Value = dataBytes;
            string fingerPrint = md5.FingerPrint;
            return fingerPrint.Replace("-", "").ToLower();
        }

        /// <summary>
        /// Appends the lines of an extra file to the given list and returns that same list object;
        /// a blank name, a missing file or a null read leaves it unchanged, and a missing file also
        /// logs a warning.
        /// </summary>
        public static ArrayList IncludeDataFile(ArrayList list, string filename)
        {
            if (string.IsNullOrWhiteSpace(filename))
            {
                return list;
            }

            if (!File.Exists(filename))
            {
                CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, string.Format("IncludeFile '{0}' does not exist", filename), Logger.LogLevel.WARN, Logger.LogType.BOTH);
                return list;
            }

            CalvoTor.DirSyncLogger.LogIt(DirSyncConfig, string.Format("Including file '{0}'", filename), Logger.LogLevel.INFO, Logger.LogType.FILELOG);

            ArrayList content = FileTools.FileToArrayList(filename);
            if (content == null)
            {
                return list;
            }

            list.AddRange(content);
            return list;
        }
    }
}
