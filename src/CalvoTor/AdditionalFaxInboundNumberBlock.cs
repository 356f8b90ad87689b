/*
 * Holds the four text parts of one extra inbound fax number entry: CSID, block name, user number
 * and extension. A block can be filled all at once through the four-argument constructor, or one
 * field at a time through AddContent, which picks the target from a mapped field type.
 * DravotecActiveDirectoryItem uses the single-field route to fill a block across several calls.
 * IsEmpty then shows whether any part holds text.
 */
namespace CalvoTor {
    class AdditionalFaxInboundNumberBlock {
        string _csid;
        string _blockName;
        string _userNumber;
        string _extension;

        /// <summary>
        /// Clear sets all four parts to empty strings rather than null, so a new block reads as
        /// empty and its properties can be used without null checks.
        /// </summary>
        public AdditionalFaxInboundNumberBlock() {
            Clear();
        }
        public AdditionalFaxInboundNumberBlock(string csid, string blockName, string userNumber, string extension) {
            Clear();
            this.CSID = csid;
            this.BlockName = blockName;
            this.UserNumber = userNumber;
            this.Extension = extension;
        }
        /// <summary>
        /// Starts from an empty block and sets only the part named by fieldType; the other parts
        /// stay "" until later AddContent calls fill them.
        /// </summary>
        public AdditionalFaxInboundNumberBlock(Config.FieldMapping.FieldType fieldType, string content) {
            Clear();
            this.AddContent(fieldType, content);
        }

        public string CSID {
            set { _csid = value; }
            get { return _csid; }
        }
        public string BlockName {
            set { _blockName = value; }
            get { return _blockName; }
        }
        public string UserNumber {
            set { _userNumber = value; }
            get { return _userNumber; }
        }
        public string Extension {
            set { _extension = value; }
            get { return _extension; }
        }
        /// <summary>
        /// True only when every part is null, empty or whitespace; a block whose only value is an
        /// extension of "12" is not empty.
        /// </summary>
        public bool IsEmpty {
            get { return (string.IsNullOrWhiteSpace(this.CSID) && string.IsNullOrWhiteSpace(this.BlockName) && string.IsNullOrWhiteSpace(this.UserNumber) && string.IsNullOrWhiteSpace(this.Extension)); }
        }

        public void Clear() {
            CSID = "";
            BlockName = "";
            UserNumber = "";
            Extension = "";
        }

        /// <summary>
        /// Field types other than the four ADD_ values are ignored without error; a second call for
        /// the same type overwrites the earlier value.
        /// </summary>
        public void AddContent(Config.FieldMapping.FieldType fieldType, string content) {
            switch (fieldType) {
                case Config.FieldMapping.FieldType.ADD_CSID:
                    this.CSID = content;
                    break;
                case Config.FieldMapping.FieldType.ADD_BLOCKNAME:
                    this.BlockName = content;
                    break;
                case Config.FieldMapping.FieldType.ADD_USERNUMBER:
                    this.UserNumber = content;
                    break;
                case Config.FieldMapping.FieldType.ADD_EXTENSION:
                    this.Extension = content;
                    break;
                default:
                    break;
            }
        }
    }
}
