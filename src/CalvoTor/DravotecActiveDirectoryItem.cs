/*
 * Collects the settings read for one directory entry, either a user or a group, along with its
 * mail addresses, object classes, group members, delimiters, personalisation entries and extra
 * inbound fax number blocks. Clear puts every string at "" and every nullable setting at null, and
 * it gives each collection a fresh instance. SetDefault starts from Clear and then fills a fixed
 * set of baseline settings. AddMailAddress and AddAliasAddress validate addresses and keep the
 * alias list free of duplicates. AddAdditionalFaxInboundNumberData groups fields that arrive one
 * at a time into keyed blocks. P13N is the element type of the personalisation lists searched by
 * GetP13NIndex and GetP13NItem.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;

namespace CalvoTor
{
    /// <summary>
    /// Dispose only calls Clear, which resets fields and swaps in new collections; it frees no
    /// other resources.
    /// </summary>
    class DravotecActiveDirectoryItem : IDisposable
    {
        string userId;
        bool isDeactivated;
        string distinguishedName;
        string groupManagerDN;
        bool isGroup;
        string mailAddress;
        string digestRecipientAddress;
        string domain;
        string profileName;
        bool disableDigestMapping;
        SortedList<string, Config.TypeOfDelimiters> delimiters;
        bool sendDigestToGroupManager;
        ArrayList aliasAddresses;
        ArrayList objectClasses;
        ArrayList groupMembers;
        SortedList<string, AdditionalFaxInboundNumberBlock> additionalFaxInboundNumberBlocks;
        string billingCode;
        string smsOrFaxCSID;
        string header;
        /// <summary>
        /// The nullable settings are null after Clear and only get concrete values through
        /// SetDefault or their setters, so null marks a setting this item has not assigned.
        /// </summary>
        int? busyRetries, errorRetries;
        FaxDocumentResolution? resolution;
        bool? blacklist;
        string defaultCountryCode, defaultAreaCode, replyTo, replyCC, errorTo, language;
        StatusReplyFormat? replyFormat;
        bool? onlyAttachments, attachTifToReport, attachTifToReportOnlyIfError;
        FaxReplyStatusSort? replyStatusSorting;
        bool? addPlusPrefixToFaxNumber;
        string customerNumber, clientName, blockName, userNumber, extension;
        DestinationDocumentFormat? documentFormat;
        bool? active;
        string comment;
        SMSSourceFormat? sourceFormat;
        int? maxParts;
        bool? emailAsPrefix, replaceWithSpaces;
        bool? sendAsFlash;
        bool? requestStatusReport;
        string templateName, dateFormat, timeFormat, timeZone;
        ArrayList personalisation;
        ArrayList userConfiguration;
        ReportFormat? reportMailFormat;
        bool? suppressFirstStatusMail;

        // assign a new item
        public DravotecActiveDirectoryItem()
        {
            // Clear makes every string non-null from the start, so getters such as
            // DistinguishedName, which lowercases its stored field, can be read on a fresh item.
            Clear();
        }

        public string UserId
        {
            get { return userId; }
            set { userId = value; }
        }

        public bool IsDeactivated
        {
            get { return isDeactivated; }
            set { isDeactivated = value; }
        }

        /// <summary>
        /// The setter lowercases the value and throws on null. The getter lowercases again and
        /// passes the result through CommonFunctions.ConvertToCanonicalName, so callers get the
        /// converted form, not the raw DN they set.
        /// </summary>
        public string DistinguishedName
        {
            get { return CommonFunctions.ConvertToCanonicalName(distinguishedName.ToLower()); }
            set { distinguishedName = value.ToLower(); }
        }
        
        /// <summary>
        /// Unlike DistinguishedName, the stored value keeps its case; only the getter applies
        /// CommonFunctions.ConvertToCanonicalName.
        /// </summary>
        public string GroupManagerDN
        {
            get { return CommonFunctions.ConvertToCanonicalName(groupManagerDN); }
            set { groupManagerDN = value; }
        }

        public bool IsGroup
        {
            get { return isGroup; }
            set { isGroup = value; }
        }

        /// <summary>
        /// Read-only; only AddMailAddress and Clear change the stored address.
        /// </summary>
        public string MailAddress
        {
            get { return mailAddress; }
        }

        /// <summary>
        /// AddMailAddress copies the mail address in here only while this is blank, so a value set
        /// before that call survives it, while one set after replaces the copied address.
        /// </summary>
        public string DigestRecipientAddress
        {
            get { return digestRecipientAddress; }
            set { digestRecipientAddress = value; }
        }

        /// <summary>
        /// The setter lowercases and trims, so " Example.COM " is stored as "example.com"; a null
        /// value throws.
        /// </summary>
        public string Domain
        {
            get { return domain; }
            set { domain = value.ToLower().Trim(); }
        }

        /// <summary>
        /// Trimmed on set, so a null value throws.
        /// </summary>
        public string ProfileName
        {
            get { return profileName; }
            set { profileName = value.Trim(); }
        }

        public bool DisableDigestMapping
        {
            get { return disableDigestMapping; }
            set { disableDigestMapping = value;}
        }

        /// <summary>
        /// Keyed by the text of a FieldMapping.FieldType, as written by AddDelimiter.
        /// </summary>
        public SortedList<string, Config.TypeOfDelimiters> Delimiters
        {
            get { return delimiters; }
            set { delimiters = value; }
        }

        public bool SendDigestToGroupManager
        {
            get { return sendDigestToGroupManager; }
            set { sendDigestToGroupManager = value; }
        }

        public ArrayList AliasAddresses
        {
            get { return aliasAddresses; }
            set { aliasAddresses = value; }
        }

        public ArrayList ObjectClasses
        {
            get { return objectClasses; }
            set { objectClasses = value; }
        }

        public ArrayList GroupMembers
        {
            get { return groupMembers; }
            set { groupMembers = value; }
        }

        /// <summary>
        /// Keyed by the caller's block key and kept in key order by the SortedList;
        /// AddAdditionalFaxInboundNumberData fills it.
        /// </summary>
        internal SortedList<string, AdditionalFaxInboundNumberBlock> AdditionalFaxInboundNumberBlocks
        {
            get { return additionalFaxInboundNumberBlocks; }
            set { additionalFaxInboundNumberBlocks = value; }
        }

        public string BillingCode
        {
            get { return billingCode; }
            set { billingCode = value; }
        }

        public string SMSOrFaxCSID
        {
            get { return smsOrFaxCSID; }
            set { smsOrFaxCSID = value; }
        }

        public string Header
        {
            get { return header; }
            set { header = value; }
        }

        public int? BusyRetries
        {
            get { return busyRetries; }
            set { busyRetries = value; }
        }

        public int? ErrorRetries
        {
            get { return errorRetries; }
            set { errorRetries = value; }
        }

        internal FaxDocumentResolution? Resolution
        {
            get { return resolution; }
            set { resolution = value; }
        }

        public bool? Blacklist
        {
            get { return blacklist; }
            set { blacklist = value; }
        }

        public string DefaultCountryCode
        {
            get { return defaultCountryCode; }
            set { defaultCountryCode = value; }
        }

        public string DefaultAreaCode
        {
            get { return defaultAreaCode; }
            set { defaultAreaCode = value; }
        }

        public string ReplyTo
        {
            get { return replyTo; }
            set { replyTo = value; }
        }

        public string ReplyCC
        {
            get { return replyCC; }
            set { replyCC = value; }
        }

        public string ErrorTo
        {
            get { return errorTo; }
            set { errorTo = value; }
        }

        public string Language
        {
            get { return language; }
            set { language = value; }
        }

        internal StatusReplyFormat? ReplyFormat
        {
            get { return replyFormat; }
            set { replyFormat = value; }
        }

        public bool? OnlyAttachments
        {
            get { return onlyAttachments; }
            set { onlyAttachments = value; }
        }

        public bool? AttachTifToReport
        {
            get { return attachTifToReport; }
            set { attachTifToReport = value; }
        }

        public bool? AttachTifToReportOnlyIfError
        {
            get { return attachTifToReportOnlyIfError; }
            set { attachTifToReportOnlyIfError = value; }
        }

        internal FaxReplyStatusSort? ReplyStatusSorting
        {
            get { return replyStatusSorting; }
            set { replyStatusSorting = value; }
        }

        public bool? AddPlusPrefixToFaxNumber
        {
            get { return addPlusPrefixToFaxNumber; }
            set { addPlusPrefixToFaxNumber = value; }
        }

        public string CustomerNumber
        {
            get { return customerNumber; }
            set { customerNumber = value;  }
        }

        public string ClientName
        {
            get { return clientName; }
            set { clientName = value;  }
        }

        public string BlockName
        {
            get { return blockName; }
            set { blockName = value;  }
        }

        public string UserNumber
        {
            get { return userNumber; }
            set { userNumber = value;  }
        }

        public string Extension
        {
            get { return extension; }
            set { extension = value;  }
        }

        internal DestinationDocumentFormat? DocumentFormat
        {
            get { return documentFormat; }
            set { documentFormat = value;  }
        }

        public bool? Active
        {
            get { return active; }
            set { active = value; }
        }

        public string Comment
        {
            get { return comment; }
            set { comment = value;  }
        }

        internal SMSSourceFormat? SourceFormat
        {
            get { return sourceFormat; }
            set { sourceFormat = value;  }
        }

        public int? MaxParts
        {
            get { return maxParts;  }
            set { maxParts = value;  }
        }

        public bool? EmailAsPrefix
        {
            get { return emailAsPrefix;  }
            set { emailAsPrefix = value;  }
        }

        public bool? ReplaceWithSpaces
        {
            get { return replaceWithSpaces; }
            set { replaceWithSpaces = value;  }
        }

        public bool? SendAsFlash
        {
            get { return sendAsFlash; }
            set { sendAsFlash = value; }
        }

        public bool? RequestStatusReport
        {
            get { return requestStatusReport; }
            set { requestStatusReport = value; }
        }

        public string TemplateName
        {
            get { return templateName; }
            set { templateName = value; }
        }

        public string DateFormat
        {
            get { return dateFormat; }
            set { dateFormat = value; }
        }

        public string TimeFormat
        {
            get { return timeFormat; }
            set { timeFormat = value; }
        }

        public string TimeZone
        {
            get { return timeZone; }
            set { timeZone = value; }
        }

        public ArrayList Personalisation
        {
            get { return personalisation; }
            set { personalisation = value; }
        }

        public ArrayList UserConfiguration
        {
            get { return userConfiguration; }
            set { userConfiguration = value; }
        }

        public ReportFormat? ReportMailFormat
        {
            get { return reportMailFormat; }
            set { reportMailFormat = value; }
        }

        public bool? SuppressFirstStatusMail {
            get { return suppressFirstStatusMail; }
            set { suppressFirstStatusMail = value; }
        }

        #region Functions

        public void Dispose()
        {
            Clear();
        }

        /// <summary>
        /// New collection instances are assigned instead of clearing the old ones, so a list
        /// obtained earlier from a property keeps its contents but is no longer part of this item.
        /// </summary>
        public void Clear()
        {
            userId = "";
            isDeactivated = false;
            distinguishedName = "";
            groupManagerDN = "";
            isGroup = false;
            mailAddress = "";
            digestRecipientAddress = "";
            sendDigestToGroupManager = false;

            domain = "";
            profileName = "";

            delimiters = new SortedList<string, Config.TypeOfDelimiters>();
            disableDigestMapping = false;
            aliasAddresses = new ArrayList();
            objectClasses = new ArrayList();
            groupMembers = new ArrayList();
            additionalFaxInboundNumberBlocks = new SortedList<string, AdditionalFaxInboundNumberBlock>();

            billingCode = "";
            smsOrFaxCSID = "";

            header = "";

            busyRetries = null;
            errorRetries = null;
            resolution = null;

            blacklist = null;

            defaultCountryCode = "";
            defaultAreaCode = "";
            replyTo = "";
            replyCC = "";
            errorTo = "";
            language = "";
            replyFormat = null;
            onlyAttachments = null;
            attachTifToReport = null;
            attachTifToReportOnlyIfError = null;
            replyStatusSorting = null;
            addPlusPrefixToFaxNumber = null;

            customerNumber = "";
            clientName = "";
            blockName = "";
            userNumber = "";
            extension = "";

            documentFormat = null;
            active = null;
            comment = "";
            sourceFormat = null;
            maxParts = null;
            emailAsPrefix = null;
            replaceWithSpaces = null;
            sendAsFlash = null;
            requestStatusReport = null;
            templateName = "";
            dateFormat = "";
            timeFormat = "";
            timeZone = "";
            personalisation = new ArrayList();
            userConfiguration = new ArrayList();
            reportMailFormat = null;
            suppressFirstStatusMail = null;
        }

        /// <summary>
        /// Because Clear runs first, any earlier values are lost; settings not listed here, such as
        /// Blacklist, OnlyAttachments and SendAsFlash, stay null, and strings other than Language
        /// stay "".
        /// </summary>
        public void SetDefault()
        {
            Clear();
            busyRetries = 3;
            errorRetries = 1;
            resolution = FaxDocumentResolution.HIGH;
            language = "en";
            replyFormat = StatusReplyFormat.HTMLCMT;
            attachTifToReportOnlyIfError = true;
            replyStatusSorting = FaxReplyStatusSort.ERRORS_FIRST;
            documentFormat = DestinationDocumentFormat.PDF;
            active = true;
            sourceFormat = SMSSourceFormat.SUBJECT;
            maxParts = 1;
            emailAsPrefix = true;
        }

        public string GetDomain(string address)
        {
            int pos = address.IndexOf("@");
            if (pos < 0) { return ""; }

            string dom = address.Substring(pos + 1).ToLower();
            return dom;
        }

        /// <summary>
        /// Replaces the object class list with the property's values as trimmed text, dropping
        /// values that trim to nothing; AddMeasures later counts this list.
        /// </summary>
        public void GetObjectClasses(ResultPropertyValueCollection ActiveDirectoryProperty)
        {
            objectClasses.Clear();

            for (int i = 0; i < ActiveDirectoryProperty.Count; i++)
            {
                string obj = ActiveDirectoryProperty[i].ToString().Trim();
                if (obj.Length > 0) { objectClasses.Add(obj); }
            }
        }

        public string AddMailAddress(string address, CommonFunctions.ValidationLevel validation)
        {
            mailAddress = CommonFunctions.ValidateMailAddress(address.ToLower().Trim(), validation);
            if (string.IsNullOrWhiteSpace(digestRecipientAddress)) { digestRecipientAddress = mailAddress; }
            return mailAddress;
        }

        public string AddAliasAddress(string address, CommonFunctions.ValidationLevel validation)
        {
            address = CommonFunctions.ValidateMailAddress(address.ToLower().Trim(), validation);
            if (address.Length == 0 || address == MailAddress) { return ""; }

            for (int i = 0; i < AliasAddresses.Count; i++)
            {
                if (address == (string)AliasAddresses[i]) { return ""; }
            }

            AliasAddresses.Add(address);
            return address;
        }

        /// <summary>
        /// Linear search returning the position of the first P13N whose FieldName equals Key
        /// exactly and case-sensitively. A blank Key returns -1 at once. Key is not trimmed for the
        /// comparison, so " name" does not match "name". Every list element must be a P13N or the
        /// cast throws.
        /// </summary>
        public int GetP13NIndex(ArrayList ItemList, string Key)
        {
            if (Key.Trim().Length == 0) { return -1; }

            for (int a = 0; a < ItemList.Count; a++)
            {
                P13N listitem = (P13N)ItemList[a];
                if (Key == listitem.FieldName) { return (a); }
            }

            return -1;
        }

        /// <summary>
        /// Same match rules as GetP13NIndex, but returns the matching entry itself or null.
        /// </summary>
        public P13N GetP13NItem(ArrayList ItemList, string Key)
        {
            if (Key.Trim().Length == 0) { return null; }

            for (int a = 0; a < ItemList.Count; a++)
            {
                P13N listitem = (P13N)ItemList[a];
                if (Key == listitem.FieldName) { return (listitem); }
            }

            return null;
        }

        /// <summary>
        /// Adds this item's object classes to a summary shared across items, starting a class at 1
        /// and incrementing it after that. Two items with "user" leave "user" at 2, and a class
        /// repeated within one item counts twice.
        /// </summary>
        public void AddMeasures(SortedList<string, int> ObjectClassSummary)
        {
            for (int i = 0; i < ObjectClasses.Count; i++)
            {
                if (!ObjectClassSummary.ContainsKey((string)ObjectClasses[i]))
                {
                    ObjectClassSummary.Add((string)ObjectClasses[i], 1);
                }
                else
                {
                    ObjectClassSummary[(string)ObjectClasses[i]]++;
                }
            }
        }

        /// <summary>
        /// Stores one delimiter per field type under fieldtype.ToString(); a later call for the
        /// same type replaces the earlier delimiter.
        /// </summary>
        public void AddDelimiter(Config.FieldMapping.FieldType fieldtype, Config.TypeOfDelimiters delimitertype)
        {
            if (delimiters.ContainsKey(fieldtype.ToString()))
            {
                delimiters[fieldtype.ToString()] = delimitertype;
            }
            else
            {
                delimiters.Add(fieldtype.ToString(), delimitertype);
            }
        }

        /// <summary>
        /// Skips calls whose key or content is null, empty or whitespace. The first field for a key
        /// creates the block, and later fields for that key fill its other parts. Key "2" with
        /// ADD_CSID "abc" and then ADD_EXTENSION "12" yields one block holding both.
        /// </summary>
        public void AddAdditionalFaxInboundNumberData(string key, Config.FieldMapping.FieldType fieldType, string content)
        {
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(content)) { return; };

            if (AdditionalFaxInboundNumberBlocks.ContainsKey(key))
            {
                AdditionalFaxInboundNumberBlocks[key].AddContent(fieldType, content);
            }
            else 
            {
                AdditionalFaxInboundNumberBlocks.Add(key, new AdditionalFaxInboundNumberBlock(fieldType, content));
            }
        }
        #endregion

        #region Enums

        public enum SMSSourceFormat
        {
            SUBJECT,
            BODY,
            BOTH,
        }

        public enum FaxReplyStatusSort
        {
            DEFAULT,
            ERRORS_FIRST
        }

        public enum StatusReplyFormat
        {
            SHORT,
            LONG,
            HTML,
            HTMLCMT
        }

        public enum FaxDocumentResolution
        {
            LOW,
            HIGH
        }

        public enum DestinationDocumentFormat
        {
            TIFF,
            TIFFG4,
            PDF
        }

        public enum ReportFormat
        {
            TEXT,
            HTML,
            SAP,
        }

        #endregion
    }

    /// <summary>
    /// Pairs a personalisation field name with its content and a delimiter type. LeftDelimiter and
    /// RightDelimiter are worked out from Delimiter through CommonFunctions.GetDelimiters on each
    /// read rather than stored.
    /// </summary>
    class P13N
    {
        string _fieldName;
        string _content;
        Config.TypeOfDelimiters _delimiter;

        public P13N()
        {
            Clear();
        }

        public P13N(string key, string value)
        {
            Clear();
            this.FieldName = key;
            this.Content = value;
        }

        public P13N(string key, string value, Config.TypeOfDelimiters delimiter)
        {
            Clear();
            this.FieldName = key;
            this.Content = value;
            this.Delimiter = delimiter;
        }

        public string FieldName
        {
            set { _fieldName = value; }
            get { return _fieldName; }
        }

        public string Content
        {
            set { _content = value; }
            get { return _content; }
        }

        public Config.TypeOfDelimiters Delimiter
        {
            set { _delimiter = value; }
            get { return _delimiter; }
        }

        public string LeftDelimiter
        {
            get { return CommonFunctions.GetDelimiters(CommonFunctions.Alignment.LEFT, Delimiter); }
        }

        public string RightDelimiter
        {
            get { return CommonFunctions.GetDelimiters(CommonFunctions.Alignment.RIGHT, Delimiter); }
        }

        /// <summary>
        /// Every constructor calls this first, so a P13N built without a delimiter uses
        /// TypeOfDelimiters.DEFAULT and has empty name and content.
        /// </summary>
        public void Clear()
        {
            FieldName = "";
            Content = "";
            Delimiter = Config.TypeOfDelimiters.DEFAULT;
        }
    }
}
