/*
 * Looks up the MX records of a mail domain by running the nslookup command and parsing its text
 * output into MXRecord objects. GetMXRecordsByDomain does the lookup. MXEntry calls it for its
 * Domain, keeps the returned array and builds a sorted index over it, so GetNextMXRecord can hand
 * out the records one at a time, lowest preference first. MXRecord holds a host, a preference and
 * an IP address field, which the lookup leaves empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace CalvoTor.Mail
{
    class DNS
    {
        #region class MXEntry
        /// <summary>
        /// Holds one domain's MX records and a cursor over them in preference order.
        /// GetNextMXRecord yields records only after GetMXRecords has run, because the sorted index
        /// is filled only there.
        /// </summary>
        public class MXEntry: object
        {
            #region Constructors
            public MXEntry()
            {
                // Clear resets only the domain and the record array. The sorted index and the
                // cursor keep their field initialisers, which here are empty and -1.
                this.Clear();
            }

            public MXEntry(string MailDomain)
            {
                this.Domain = MailDomain;
                // Runs the external lookup at once, so constructing with a domain blocks until
                // nslookup finishes. The call also fills the sorted index.
                this.MXRecords = this.GetMXRecords();
            }
            #endregion

            #region private variables
            private string domain;
            private MXRecord[] mxRecords;

            /// <summary>
            /// Maps each sort key to an index into the array that GetMXRecords returns and stores
            /// in MXRecords.
            /// </summary>
            SortedList<string, int> SortedMXRecords = new SortedList<string, int>();

            /// <summary>
            /// Position in the sorted index of the record last handed out by GetNextMXRecord. -1
            /// means none yet, so the next call starts at the first entry.
            /// </summary>
            private int LastMXRecord = -1;
            #endregion

            #region properties
            public string Domain
            {
                get
                {
                    return domain;
                }
                set
                {
                    domain = value;
                }
            }

            internal MXRecord[] MXRecords
            {
                get
                {
                    return mxRecords;
                }
                set
                {
                    mxRecords = value;
                }
            }
            #endregion

            #region Methods
            public MXRecord[] GetMXRecords()
            {
                // Clearing first stops keys from an earlier lookup from pointing at positions in
                // the new array.
                SortedMXRecords.Clear();

                MXRecord[] result = DNS.GetMXRecordsByDomain(this.Domain);

                for (int i = 0; i < result.Length; i++)
                {
                    // The preference is zero-padded to ten digits so that string order matches
                    // numeric order. Preference 5 gives "0000000005|host" and 10 gives
                    // "0000000010|host", which sorts after it, whereas unpadded "10" would sort
                    // before "5". Equal preferences fall back to host name order.
                    string sorter = result[i].Preference.ToString("0000000000") + "|" + result[i].Host;
                    // Records with the same preference and host give the same key, and only the
                    // first one's index is kept. Such duplicates are never returned by
                    // GetNextMXRecord, although they stay in MXRecords.
                    if (!SortedMXRecords.ContainsKey(sorter))
                    {
                        SortedMXRecords.Add(sorter, i);
                    }
                }

                this.MXRecords = result;
                return result;
            }

            public MXRecord GetNextMXRecord()
            {
                MXRecord nextRecord = null;

                LastMXRecord++;
                // Stepping past the last sorted entry returns null once and rewinds the cursor, so
                // the following call starts again with the lowest preference. With no records,
                // every call returns null.
                if ((LastMXRecord < 0) || (LastMXRecord >= SortedMXRecords.Count))
                {
                    this.ResetLastMXRecord();
                }
                else
                {
                    // Turns the cursor into a sort key, the key into the stored array index, and
                    // that index into the record.
                    nextRecord = this.MXRecords[SortedMXRecords[SortedMXRecords.Keys[LastMXRecord]]];
                }

                return nextRecord;
            }

            public void ResetLastMXRecord()
            {
                LastMXRecord = -1;
            }




            public void Clear()
            {
                domain = "";
                mxRecords = new MXRecord[0];
            }
            #endregion
        }
        #endregion 

        #region class MXRecord
        public class MXRecord : object
        {
            #region Constructors
            public MXRecord()
            {
                this.Clear();
            }

            public MXRecord(string HostName, int RecordPreference)
            {
                this.Clear();
                this.Host = HostName;
                this.Preference = RecordPreference;
            }
            #endregion

            #region private variables
            private string host;
            private string ipAddress;
            private int preference;
            #endregion

            #region properties
            public string Host
            {
                get
                {
                    return host;
                }
                set
                {
                    host = value;
                }
            }

            public string IPAddress
            {
                get
                {
                    return ipAddress;
                }
                set
                {
                    ipAddress = value;
                }
            }

            public int Preference
            {
                get
                {
                    return preference;
                }
                set
                {
                    preference = value;
                }
            }
            #endregion
            
            #region Methods
            public void Clear()
            {
                host = "";
                ipAddress = "";
                preference = 0;
            }
            #endregion
        }
        #endregion

        #region InhouseMethods
        public static DNS.MXRecord[] GetMXRecordsByDomain(string MailDomain)
        {
            // Only plain domain names are passed on to the lookup; without one nslookup would wait
            // for interactive input
            if (string.IsNullOrEmpty(MailDomain) || MailDomain.Any(ch => !(char.IsLetterOrDigit(ch) || ch == '.' || ch == '-' || ch == '_')))
            {
                // Rejected input gives an empty array rather than null, so callers can loop over
                // the result without a check. For example, a name containing a space is rejected.
                return new DNS.MXRecord[0];
            }

            // Start the Process
            ProcessStartInfo query = new ProcessStartInfo("nslookup");
            query.RedirectStandardOutput = true;
            // Standard output can only be redirected when the process is not started through the
            // shell.
            query.UseShellExecute = false;
            query.Arguments = "-type=MX " + MailDomain;
            Process lookup = Process.Start(query);


            // Get the Output, which will be a human readable string containing the MX records of the queried host
            List<DNS.MXRecord> resultList = new List<DNS.MXRecord>();

            // Parse the Output
            while (!lookup.StandardOutput.EndOfStream)
            {
                string line = lookup.StandardOutput.ReadLine();
                // Only lines carrying a mail exchanger are parsed; every other output line is
                // skipped.
                if (line.Contains("mail exchanger = "))
                {
                    // Expects the part after the first tab to read "MX preference = N, mail
                    // exchanger = H". Splitting at the comma gives the preference text and the
                    // host text, and each is cut after its label and trimmed.
                    string[] MXRecord = line.Split('\t');
                    string[] sMXPref = MXRecord[1].Split(',');
                    // A preference that is not a number makes Convert.ToInt32 throw a
                    // FormatException, which is not caught in this method.
                    int mxPref = Convert.ToInt32(sMXPref[0].Remove(0, sMXPref[0].IndexOf("MX preference = ") + "MX preference = ".Length).Trim());
                    string mxHost = sMXPref[1].Remove(0, sMXPref[1].IndexOf("mail exchanger = ") + "mail exchanger = ".Length).Trim();
                    DNS.MXRecord mxRecord = new DNS.MXRecord(mxHost, mxPref);
                    resultList.Add(mxRecord);
                }
            }
            // Waiting only after all output has been read keeps the child from blocking on a full
            // output pipe while this thread waits for it to exit.
            lookup.WaitForExit();
            lookup.Dispose();
            return resultList.ToArray();
        }
        #endregion
    }
}
