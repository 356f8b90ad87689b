/*
 * Holds one e-mail address with an optional display name and formats them as a single recipient
 * string. Every constructor calls Clear first, so both fields start as empty strings rather than
 * null, which ToString depends on because it trims them without checking.
 */
namespace CalvoTor.Mail {
    public class MailAddressData {
        private string address;
        private string displayName;


        public MailAddressData() {
            Clear();
        }


        public MailAddressData(string mailAddress) {
            Clear();
            Address = mailAddress;
        }


        public MailAddressData(string mailAddress, string friendlyName) {
            Clear();
            Address = mailAddress;
            DisplayName = friendlyName;
        }


        public string Address {
            get {
                return address;
            }
            set {
                address = value;
            }
        }


        public string DisplayName {
            get {
                return displayName;
            }
            set {
                displayName = value;
            }
        }


        public void Clear() {
            Address = "";
            DisplayName = "";
        }


        public override string ToString() =>
            (displayName.Trim().Length == 0) ? address.Trim() : (displayName.Trim() + " <" + address.Trim() + ">");
    }
}
