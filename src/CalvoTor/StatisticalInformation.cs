/*
 * Collects counts for one run in a form XmlSerializer can write: addresses, aliases, domains,
 * profiles, groups and users per cost center. The counters are nullable so Clear can mark them
 * unset; the constructor runs Clear and then Init, leaving them at zero and CreationTimeStamp at
 * local now. Per-cost-center counts build up in the SortedList through CountCostCenter. The
 * serializer skips that list, so NumberOfUsersPerCostCenter must be filled from it with
 * GetKeyValueArray before writing; nothing in this class does that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace CalvoTor
{
    public class StatisticalInformation
    {
        public class KeyValue
        {
            /// <summary>
            /// XmlSerializer needs this parameterless constructor to rebuild an entry when reading.
            /// </summary>
            public KeyValue()
                : this("", "")
            { }

            public KeyValue(string key, string value)
            {
                Key = key;
                Value = value;
            }

            [XmlAttribute]
            public string Key { get; set; }
            [XmlAttribute]
            public string Value { get; set; }
        }

        public StatisticalInformation()
        {
            Clear();
            Init();
        }

        public Int32? NumberOfValidEMailAddresses { get; set; }
        public Int32? NumberOfValidAliasAddresses { get; set; }
        public Int32? NumberOfValidDomains { get; set; }

        public Int32? NumberOfAssignedProfiles { get; set; }
        public Int32? NumberOfProfiles { get; set; }

        public Int32? NumberOfValidGroups { get; set; }
        
        public DateTime? CreationTimeStamp { get; set; }

        /// <summary>
        /// SortedList implements IDictionary, which XmlSerializer cannot handle; the array property
        /// below is the serializable form.
        /// </summary>
        [XmlIgnore]
        public SortedList<string, Int32> UserPerCostCenter { get; set; }

        public KeyValue[] NumberOfUsersPerCostCenter { get; set; }

        public void Clear()
        {
            NumberOfValidEMailAddresses = null;
            NumberOfValidAliasAddresses = null;
            NumberOfValidDomains = null;
            NumberOfAssignedProfiles = null;
            NumberOfProfiles = null;
            NumberOfValidGroups = null;
            CreationTimeStamp = null;
            UserPerCostCenter = null;
            NumberOfUsersPerCostCenter = null;
        }

        /// <summary>
        /// Init leaves NumberOfUsersPerCostCenter as Clear set it, that is, null.
        /// </summary>
        public void Init()
        {
            NumberOfValidEMailAddresses = 0;
            NumberOfValidAliasAddresses = 0;
            NumberOfValidDomains = 0;
            NumberOfAssignedProfiles = 0;
            NumberOfProfiles = 0;
            NumberOfValidGroups = 0;
            CreationTimeStamp = DateTime.Now;
            UserPerCostCenter = new SortedList<string, int>();
        }


        public KeyValue[] GetKeyValueArray(SortedList<string, int> keyValueList)
        {
            // Null or empty input gives null rather than an empty array.
            if (keyValueList == null) return null;
            if (keyValueList.Count == 0) return null;

            KeyValue[] result = new KeyValue[keyValueList.Count];

            for (int i = 0; i < keyValueList.Count; i++)
            {
                // Entries keep the list's key order, and the counts become strings: {"A"=2, "B"=1}
                // gives ("A","2") and ("B","1").
                result[i] = new KeyValue(keyValueList.Keys[i], keyValueList.Values[i].ToString());
            }

            return result;
        }

        /// <summary>
        /// Adds 1 to the Counter to the given Cost Center
        /// </summary>
        /// <param name="costCenter"></param>
        public void CountCostCenter(string costCenter)
        {
            // A null cost center is ignored, while any other string, including an empty one, is
            // counted. For example, calls with "A", "B", "A" leave A=2 and B=1.
            if (costCenter == null) return;
            
            if (UserPerCostCenter == null)
            {
                UserPerCostCenter = new SortedList<string, int>();
            }

            if (UserPerCostCenter.Keys.Contains(costCenter))
            {
                UserPerCostCenter[costCenter]++;
                return;
            }

            UserPerCostCenter.Add(costCenter, 1);
        }
    }
}
