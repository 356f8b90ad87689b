/*
 * Keeps a list of keyed fingerprint entries in one XML file, so a caller can tell whether a key's
 * value changed or its period ran out since the last check. Read deserializes the file into a
 * fresh instance, and Get copies that instance's file name and entry array into this one. Write
 * serializes a wrapper made by Set. CheckFingerprintExpired chains these calls: it reloads, finds
 * or appends the entry, updates it and writes the whole list back. An entry's Index is not
 * serialized, so it is only valid after GetLogEntry or CheckFingerprintExpired has set it.
 */
using System;

namespace CalvoTor
{
    /// <summary>
    /// The XML root element is named Config, and only LogEntries is serialized because Filename is
    /// ignored.
    /// </summary>
    [Serializable()]
    [System.Xml.Serialization.XmlRoot("Config")]
    public class DirSyncLog
    {
        private string _filename;
        private LogEntry[] _logEntries;

        public DirSyncLog() : this("")
        {
        }// constructor

        /// <summary>
        /// Starts with an empty entry array, so LogEntries is not null on a newly built instance.
        /// </summary>
        public DirSyncLog(string filename)
        {
            Clear();
            _filename = filename;
        }// constructor

        [System.Xml.Serialization.XmlIgnore]
        public string Filename { get { return _filename; } set { _filename = value; } }

        public LogEntry[] LogEntries { get { return _logEntries; } set { _logEntries = value; } }

        public class LogEntry
        {
            private int _index;
            private LogEntryTypes _entryType;
            private DateTime _timeStamp;
            private int _count;
            private string _key;
            private string _value;

            public enum LogEntryTypes
            {
                UNKNOWN = 0,
                FINGERPRINT = 1
            }

            public LogEntry()
            {
                Clear();
            }// constructor

            public LogEntry(LogEntryTypes entryType, string key, string value) : this(entryType, null, key, value) 
            {
            }// constructor

            /// <summary>
            /// With no time stamp the entry counts as just seen, with the time now and Count 1.
            /// With a given time stamp, Count stays at 0 from Clear.
            /// </summary>
            public LogEntry(LogEntryTypes entryType, DateTime? timeStamp, string key, string value)
            {
                Clear();
                _entryType = entryType;
                _key = key;
                _value = value;
                if (timeStamp == null)
                {
                    _timeStamp = DateTime.Now;
                    _count = 1;
                }
                else
                {
                    _timeStamp = timeStamp.Value;
                };// if
            }// constructor

            /// <summary>
            /// Position in the owning array; -1 after Clear means not placed yet. It is not written
            /// to XML, so it must be set again after every Read.
            /// </summary>
            [System.Xml.Serialization.XmlIgnore]
            public int Index { get { return _index; } set { _index = value; } }

            [System.Xml.Serialization.XmlAttribute]
            public LogEntryTypes EntryType { get { return _entryType; } set { _entryType = value; } }

            [System.Xml.Serialization.XmlAttribute]
            public DateTime TimeStamp { get { return _timeStamp; } set { _timeStamp = value; } }

            [System.Xml.Serialization.XmlAttribute]
            public int Count { get { return _count; } set { _count = value; } }

            [System.Xml.Serialization.XmlAttribute]
            public string Key { get { return _key; } set { _key = value; } }

            [System.Xml.Serialization.XmlAttribute]
            public string Value { get { return _value; } set { _value = value; } }

            public void Clear()
            {
                _index = -1;
                _entryType = LogEntryTypes.UNKNOWN;
                _count = 0;
                _key = "";
                _value = "";
            }// Clear()

        }// LogEntry

        /// <summary>
        /// Uses an empty array rather than null, so Length checks and Array.Resize in the other
        /// methods work straight away.
        /// </summary>
        public void Clear()
        {
            _logEntries = new LogEntry[0];
        }// Clear();

        public bool Read()
        {
            return Read(this.Filename);
        }// Read()

        public bool Read(String filename)
        {
            // Entries are emptied first, so any false return leaves an empty list while the file
            // name stays as it was.
            Clear();
            if (string.IsNullOrWhiteSpace(filename))
            {
                return false;
            }
            if (!System.IO.File.Exists(filename))
            {
                return false;
            }
            System.Xml.Serialization.XmlSerializer xmlser = new System.Xml.Serialization.XmlSerializer(typeof(DirSyncLog));
            System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(filename);
            // Setting the resolver to null stops external references in the XML from being
            // resolved.
            reader.XmlResolver = null;
            try
            {
                DirSyncLog rdlog = (DirSyncLog)xmlser.Deserialize(reader);
                // Filename is not in the XML, so it is set from the argument before Get copies it
                // over. Get takes the deserialized array itself, not a copy.
                rdlog.Filename = filename;
                reader.Close();
                Get(rdlog);
            }
            catch
            {
                xmlser = null;
                reader.Close();
                reader = null;
                return false;
            }
            return true;
        }// Read()

        public bool Write()
        {
            return this.Write(this.Filename);
        }// Write()
        public bool Write(string FileName)
        {
            // Set makes a new instance that shares this entry array, so the write below changes
            // only that wrapper's Filename.
            DirSyncLog rdlog = this.Set();
            return Write(FileName, rdlog);
        }
        public bool Write(DirSyncLog log)
        {
            return Write(this.Filename, log);
        }// Write()
        public bool Write(string filename, DirSyncLog log)
        {
            if (string.IsNullOrWhiteSpace(filename))
            {
                return false;
            }
            if (System.IO.File.Exists(filename))
            {
                // The existing file is removed first, so if serialization then fails the method
                // returns false with the old file already gone.
                System.IO.File.Delete(filename);
            }
            log.Filename = filename; // remember where we write to
            try
            {
                System.Xml.Serialization.XmlSerializer xmlser = new System.Xml.Serialization.XmlSerializer(typeof(DirSyncLog));
                using (System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(filename, System.Text.Encoding.Unicode))
                {
                    xmlser.Serialize(writer, log);
                    writer.Flush();
                    writer.Close();
                }
                return true;
            }
            catch
            {
                return false;
            };
        }// Write()

        /// <summary>
        /// Shares the other log's array rather than copying it, so later changes through either
        /// instance show in both.
        /// </summary>
        public void Get(DirSyncLog log)
        {
            _filename = log.Filename;
            _logEntries = log.LogEntries;
        }// Get()

        public DirSyncLog Set()
        {
            DirSyncLog log = new DirSyncLog();
            log._filename = this.Filename;
            log._logEntries = this.LogEntries;
            return log;
        }// Set()

        /// <summary>
        /// Reloads the file, then writes it back after every call. Returns true, and resets the
        /// entry to the new value with Count 1 and the time now, when the fingerprint changed
        /// (trimmed, case-insensitive) or the period ran out. A new key is stored and counts as
        /// expired, so the first sync is uploaded. An unchanged key inside the period only
        /// increments Count.
        /// </summary>
        public bool CheckFingerprintExpired(string key, string fingerprint, string period)
        {
            // Starts as true, so a blank file name or key reports expired without touching the
            // file.
            bool expired = true;
            if (string.IsNullOrWhiteSpace(this.Filename) || string.IsNullOrWhiteSpace(key))
            {
                return expired;
            }
            // The reload replaces the in-memory entries with the file's. If the file is missing or
            // unreadable, the list is empty and the key is treated as new.
            this.Read();
            LogEntry entry = this.GetLogEntry(key, LogEntry.LogEntryTypes.FINGERPRINT);
            if (entry == null)
            {
                // Fingerprint does not exist in logfile, add it
                entry = new LogEntry(LogEntry.LogEntryTypes.FINGERPRINT, key, fingerprint);
                // Grows the array by one slot and points Index at it, and the assignment further
                // down fills that slot. Example: 3 entries become 4 and Index is 3.
                Array.Resize(ref _logEntries, _logEntries.Length + 1);
                entry.Index = _logEntries.Length - 1;
            }
            else
            {
                // The comparison ignores surrounding spaces and case, so " ABC " equals "abc". A
                // changed value resets the entry without calling CheckExpiration.
                if (fingerprint.Trim().ToLower() != entry.Value.Trim().ToLower()
                    ||
                    CheckExpiration(entry.TimeStamp, entry.Count, period)
                )
                {
                    entry.Value = fingerprint;
                    entry.Count = 1;
                    entry.TimeStamp = DateTime.Now;
                }
                else
                {
                    entry.Count++;
                    expired = false;
                };// if
            };// if
            // For a found entry this stores the same object back in place; for a new one it fills
            // the slot made above.
            this._logEntries[entry.Index] = entry;
            this.Write();
            return expired;
        }// CheckFingerprintExpired()

        /// <summary>
        /// Returns true for a blank period or once the d/h/m time part has elapsed since timeStamp.
        /// A time part still running gives false whatever the count, and the c part can only turn
        /// true into false. Example: period "1d5c", stamp two hours ago, count 9 gives false;
        /// period "5c" with count 3 gives false, with count 5 gives true.
        /// </summary>
        public bool CheckExpiration(DateTime? timeStamp, int? count, string period)
        {
            // checks if the timestamp and/or count are within 'period'
            bool expired = true; // assume expiration until we find valid data
            if (string.IsNullOrWhiteSpace(period))
            { //no period; assumed expired
                return expired;
            }
            if (timeStamp != null)
            {
                int days = GetValue("d", period);
                int hours = GetValue("h", period);
                int minutes = GetValue("m", period);
                if (days > 0 || hours > 0 || minutes > 0)
                {
                    DateTime expiryDateTime = timeStamp.Value;
                    expiryDateTime = expiryDateTime.AddDays(days);
                    expiryDateTime = expiryDateTime.AddHours(hours);
                    expiryDateTime = expiryDateTime.AddMinutes(minutes);
                    if (expiryDateTime <= DateTime.Now)
                    { //expiration period has elapsed.
                        return true;
                    }
                    else
                    {
                        expired = false;
                    };// if
                }
            };// if
            if (count != null)
            {
                int repetitions = GetValue("c", period);
                // Only a positive c value above count keeps the entry valid, so with "5c" counts 0
                // to 4 are valid and 5 is expired.
                if (repetitions > 0 && repetitions > count) { expired = false; };
            };// if
            return expired;
        }// CheckExpiration

        /// <summary>
        /// Adds up every number written directly before the letter in type, matched
        /// case-insensitively. GetValue("h", "2h30m3H") finds "2h" and "3H" and returns 5. A blank
        /// type, or one that is not a valid regex fragment, returns 0.
        /// </summary>
        public int GetValue(string type, string content)
        {
            int result = 0;
            if (string.IsNullOrWhiteSpace(type))
            {
                return result;
            };
            System.Text.RegularExpressions.Regex regEx = null;
            try
            {
                regEx = new System.Text.RegularExpressions.Regex(@"\d*" + type, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            catch
            {
                return result;
            }
            System.Text.RegularExpressions.Match piece = regEx.Match(content);
            while (piece.Success)
            {
                string value = CommonFunctions.NumericsOnly(piece.Value);
                // \d* also matches zero digits, so a bare letter adds nothing when its extracted
                // value is blank. A digit run too large for int makes Convert.ToInt32 throw.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    result = result + Convert.ToInt32(value);
                };
                piece = piece.NextMatch();
            };
            return result;
        }// GetValue

        /// <summary>
        /// Returns the first entry whose key matches exactly, case included, and whose type
        /// matches, and stores its position in Index because the file does not keep it. Returns
        /// null for a blank key or no match.
        /// </summary>
        public LogEntry GetLogEntry(string key, LogEntry.LogEntryTypes logType)
        {
            // check if key exists
            LogEntry entry = null;
            if (!string.IsNullOrWhiteSpace(key))
            {
                for (int i = 0; i < this.LogEntries.Length; i++)
                {
                    if (this.LogEntries[i].Key == key && this.LogEntries[i].EntryType == logType)
                    {
                        entry = this.LogEntries[i];
                        entry.Index = i;
                        break;
                    };// if
                };// for
            };// if
            return entry;
        }// GetLogEntry()

    }// class DirSyncLog

}// namespace CalvoTor
