/*
 * Holds what is needed to reach an outgoing mail server: host, port, account, SSL flag and default
 * sender details. A profile is either built directly from a host and port, with or without an
 * account, or filled from the program's Config, where SetData copies the credential named by the
 * e-mail feedback settings. Every constructor except the Config one calls Clear first, so strings
 * start empty and numbers and flags start at zero or false. The Config constructor relies on
 * SetData alone, and SetData clears only after its first two checks pass.
 */
namespace CalvoTor.Mail {
    public class MailConnectionProfileData {
        private long mailConnectionProfileId;
        private string description;
        private string mailServer;
        private int port;
        private string login;
        private string password;
        private bool useDefaultCredentials;
        private string defaultFromAddress;
        private string defaultFriendlyName;
        private bool enableSSL;
        private bool serverWithDeliveryResponse;


        public MailConnectionProfileData() {
            Clear();
        }


        /// <summary>
        /// No account is given here, so the profile is marked to use default credentials, and Login
        /// and Password stay empty.
        /// </summary>
        public MailConnectionProfileData(string HostName, int PortNumber) {
            Clear();
            MailServer = HostName;
            Port = PortNumber;
            UseDefaultCredentials = true;
        }


        /// <summary>
        /// The flag is set false so that the supplied Login and Password are the credentials that
        /// apply.
        /// </summary>
        public MailConnectionProfileData(string HostName, int PortNumber, string AccountName, string AccountPassword) {
            Clear();
            MailServer = HostName;
            Port = PortNumber;
            Login = AccountName;
            Password = AccountPassword;
            UseDefaultCredentials = false;
        }


        /// <summary>
        /// If SetData returns at one of its first two checks, Clear never runs, so the string
        /// fields remain null rather than empty and the id stays 0.
        /// </summary>
        public MailConnectionProfileData(Config CurrentCalvoTorConfig) {
            SetData(CurrentCalvoTorConfig);
        }


        public long MailConnectionProfileId {
            get {
                return mailConnectionProfileId;
            }
            set {
                mailConnectionProfileId = value;
            }
        }


        public string Description {
            get {
                return description;
            }
            set {
                description = value;
            }
        }


        public string MailServer {
            get {
                return mailServer;
            }
            set {
                mailServer = value;
            }
        }


        public int Port {
            get {
                return port;
            }
            set {
                port = value;
            }
        }


        public string Login {
            get {
                return login;
            }
            set {
                login = value;
            }
        }


        public string Password {
            get {
                return password;
            }
            set {
                password = value;
            }
        }


        public bool UseDefaultCredentials {
            get {
                return useDefaultCredentials;
            }
            set {
                useDefaultCredentials = value;
            }
        }


        public string DefaultFromAddress {
            get {
                return defaultFromAddress;
            }
            set {
                defaultFromAddress = value;
            }
        }


        public string DefaultFriendlyName {
            get {
                return defaultFriendlyName;
            }
            set {
                defaultFriendlyName = value;
            }
        }


        public bool EnableSSL {
            get {
                return enableSSL;
            }
            set {
                enableSSL = value;
            }
        }


        public bool ServerWithDeliveryResponse {
            get {
                return serverWithDeliveryResponse;
            }
            set {
                serverWithDeliveryResponse = value;
            }
        }


        /// <summary>
        /// Writes the fields directly instead of going through the setters. SetData always assigns
        /// an id of at least 1, so an id of 0 shows the profile was not filled from a Config
        /// credential.
        /// </summary>
        public void Clear() {
            mailConnectionProfileId = 0L;
            description = "";
            mailServer = "";
            port = 0;
            login = "";
            password = "";
            useDefaultCredentials = false;
            defaultFromAddress = "";
            defaultFriendlyName = "";
            enableSSL = false;
            serverWithDeliveryResponse = false;
        }


        /// <summary>
        /// Returns false and leaves the profile untouched when the feedback type is DRAVOTEC or the
        /// named credential is missing. A blank server address fails only after Clear, so the
        /// profile is left emptied.
        /// </summary>
        public bool SetData(Config CurrentDirSyncConfig) {
            if (CurrentDirSyncConfig.EMailFeedback.Type == Config.MailFeedback.FeedbackType.DRAVOTEC)
                return false;

            // FindCredential gives -1 when no credential carries the configured name; any other
            // result is used as an index into Credentials.
            int credentialIndex = CurrentDirSyncConfig.FindCredential(CurrentDirSyncConfig.EMailFeedback.CredentialName);
            if (credentialIndex == -1)
                return false;

            Clear();
            Config.Credential Credential = CurrentDirSyncConfig.Credentials[credentialIndex];
            if (string.IsNullOrWhiteSpace(Credential.ServerAddress))
                return false;

            // The id is the credential's one-based position: index 0 becomes id 1, so a filled
            // profile never shows the cleared value 0.
            MailConnectionProfileId = credentialIndex + 1;
            MailServer = Credential.ServerAddress;
            Port = Credential.Port;
            Login = Credential.UserId;
            Password = Credential.Password;
            UseDefaultCredentials = Credential.UseDefaultCredentials;
            EnableSSL = Credential.EnableSSL;
            ServerWithDeliveryResponse = false;
            // The sender address comes from the feedback settings rather than the credential. The
            // friendly name is fixed, and delivery responses are always switched off.
            DefaultFromAddress = CurrentDirSyncConfig.EMailFeedback.FromAddress;
            DefaultFriendlyName = "CalvoTor";
            return true;
        }
    }
}
