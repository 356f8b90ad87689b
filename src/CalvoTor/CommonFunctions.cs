using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace CalvoTor
{
    /// <summary>
    /// Helpers shared by the configuration, the directory items, the sync and the logs.
    /// </summary>
    public static class CommonFunctions
    {
        #region Enumerators
        public enum Alignment
        {
            LEFT = 0,
            RIGHT = 1
        }

        /// <summary>
        /// The XML attribute FieldMapping.EMailValidationLevel; STRICT is the default.
        /// </summary>
        public enum ValidationLevel
        {
            NONE = 0,
            STRICT = 1,
            CUSTOM = 2
        }
        #endregion

        #region Methods
        // left delimiter of the given type
        public static string GetDelimiters(Config.TypeOfDelimiters Delimiter)
        {
            return GetDelimiters(Alignment.LEFT, Delimiter);
        }

        // left or right delimiter of the given type; DEFAULT means Config.DefaultDelimiter
        public static string GetDelimiters(Alignment Side, Config.TypeOfDelimiters Delimiter)
        {
            if (Delimiter == Config.TypeOfDelimiters.DEFAULT)
            {
                Delimiter = Config.DefaultDelimiter;
            }

            switch (Delimiter)
            {
                case Config.TypeOfDelimiters.SINGLEQUOTES:
                    return "'";
                case Config.TypeOfDelimiters.DOUBLEQUOTES:
                    return "\"";
                case Config.TypeOfDelimiters.CURLYBRACKETS:
                    return Side == Alignment.LEFT ? "{" : "}";
                case Config.TypeOfDelimiters.SQUAREBRACKETS:
                    return Side == Alignment.LEFT ? "[" : "]";
                case Config.TypeOfDelimiters.ANGLEBRACKETS:
                    return Side == Alignment.LEFT ? "<" : ">";
                case Config.TypeOfDelimiters.NODELIMITER:
                default:
                    return "";
            }
        }

        /// <summary>
        /// LDAP DN to canonical name in lower case: "CN=Alice Smith,OU=Users,DC=Example,DC=com"
        /// gives "example.com/users/alice smith". An escaped comma stays part of its value; text
        /// without any RDN is only lowered.
        /// </summary>
        public static string ConvertToCanonicalName(string DistinguishedName)
        {
            if (string.IsNullOrWhiteSpace(DistinguishedName))
            {
                return "";
            }
            if (DistinguishedName.IndexOf('=') < 0)
            {
                return DistinguishedName.Trim().ToLower();
            }

            // split on the commas that are not escaped
            List<string> values = new List<string>();
            string domain = "";
            StringBuilder part = new StringBuilder();
            for (int i = 0; i <= DistinguishedName.Length; i++)
            {
                if (i < DistinguishedName.Length && DistinguishedName[i] == '\\' && i + 1 < DistinguishedName.Length)
                {
                    part.Append(DistinguishedName[++i]);
                    continue;
                }
                if (i < DistinguishedName.Length && DistinguishedName[i] != ',')
                {
                    part.Append(DistinguishedName[i]);
                    continue;
                }

                string rdn = part.ToString().Trim();
                part.Clear();
                int pos = rdn.IndexOf('=');
                string value = rdn.Substring(pos + 1).Trim();
                if (pos > 0 && rdn.Substring(0, pos).Trim().ToUpper() == "DC")
                {
                    domain += (domain.Length > 0 ? "." : "") + value;
                }
                else if (rdn.Length > 0)
                {
                    values.Insert(0, value);
                }
            }

            StringBuilder result = new StringBuilder(domain);
            foreach (string value in values)
            {
                result.Append("/").Append(value);
            }
            return result.ToString().ToLower();
        }

        // the digits of the given text only
        public static string NumericsOnly(string Content)
        {
            if (Content == null)
            {
                return "";
            }
            StringBuilder result = new StringBuilder();
            foreach (char c in Content)
            {
                if (c >= '0' && c <= '9')
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }

        // the escapes \t, \r and \n written in the XML attribute become tab, CR and LF
        public static string SpecialCharacterFilter(string Content)
        {
            if (Content == null)
            {
                return Content;
            }
            return Content.Replace("\\t", "\t").Replace("\\r", "\r").Replace("\\n", "\n");
        }

        // the whole stream as text from position 0; the stream stays open
        public static string StreamToString(Stream ContentStream)
        {
            ContentStream.Position = 0;
            StreamReader reader = new StreamReader(ContentStream, Encoding.UTF8, true);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Returns the address when it is valid at the given level, else "". NONE takes it as
        /// given, STRICT uses MailTools.CheckMailAddress and CUSTOM the pattern of
        /// EMailValidationRegex.txt.
        /// </summary>
        public static string ValidateMailAddress(string MailAddress, ValidationLevel Level)
        {
            switch (Level)
            {
                case ValidationLevel.NONE:
                    return MailAddress;
                case ValidationLevel.CUSTOM:
                    return Regex.IsMatch(MailAddress, DirSync.CustomEMailValidationRegexPattern ?? "") ? MailAddress : "";
                case ValidationLevel.STRICT:
                default:
                    return Mail.MailTools.CheckMailAddress(MailAddress) ? MailAddress : "";
            }
        }
        #endregion
    }
}
