using System;

namespace CalvoTor.Mail
{
    class MailTools
    {
        #region Methods for Class MailTools

        /// <summary>
        /// Checks a string to be in the form of a valid mail address
        /// </summary>
        /// <param name="MailAddress"></param>
        /// <returns>true or false</returns>
        public static bool CheckMailAddress(string MailAddress)
        {
            // A null argument throws here.
            MailAddress = MailAddress.Trim();

            string permissibleCharacters =
                        "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789.!#$%&'*+-/=?^_`{|}~@";

            if (MailAddress.Length < 5) return false;
            if (CountCharacters(MailAddress, "@") != 1) return false;
            if (CountCharacters(MailAddress, ".") < 1) return false;
            // The local part must not be empty.
            if (MailAddress.IndexOf("@") < 1) return false;
            if (MailAddress.LastIndexOf(".") + 1 >= MailAddress.Length) return false;
            if (MailAddress.LastIndexOf(".") <= MailAddress.IndexOf("@")) return false;

            bool result = true;
            for (int i = 0; i < MailAddress.Length; i++)
            {
                // Spaces, quotes, ';' and non-ASCII characters are rejected.
                if (permissibleCharacters.IndexOf(MailAddress.Substring(i, 1)) == -1)
                {
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Decorates the ContactMailAddress with the Domain-Part of the AddressMailAddress
        /// </summary>
        /// <param name="ContactMailAddress">Complete public e-mail Address</param>
        /// <param name="AddressMailAddress">Private e-mail Address</param>
        /// <returns>New created e-mail Address</returns>
        public static string CreateMailAddress(string ContactMailAddress, string AddressMailAddress)
        {
            ContactMailAddress = ContactMailAddress.Trim();
            AddressMailAddress = AddressMailAddress.Trim();
            if (ContactMailAddress.Length == 0)
            {
                return AddressMailAddress;
            }
            else
            {
                if ((ContactMailAddress.IndexOf("@") == -1) & (AddressMailAddress.IndexOf("@") >= 0))
                {
                    ContactMailAddress += AddressMailAddress.Substring(AddressMailAddress.IndexOf("@"));
                }
            }

            return ContactMailAddress;
        }

        /// <summary>
        /// Counts the charcters in a given text
        /// </summary>
        /// <param name="Text"></param>
        /// <param name="Character"></param>
        /// <returns>Amount of given Character</returns>
        public static int CountCharacters(string Text, string Character)
        {
            int result = 0;
            int charPos = 0;
            do
            {
                // The search moves on by one character, so overlapping matches of a longer string
                // count: "aa" in "aaa" counts 2.
                charPos = Text.IndexOf(Character, charPos);
                if (charPos >= 0)
                {
                    result++;
                    charPos ++;
                }

            } while (charPos >= 0);

            return result;
        }

        /// <summary>
        /// Sends a mail to all configured Administrators with given Subject and given Body
        /// </summary>
        /// <param name="CurrentDirSyncConfig"></param>
        /// <param name="Subject"></param>
        /// <param name="Body"></param>
        public static void SendServiceMail(Config CurrentDirSyncConfig, String Subject, String Body)
        {
            MailConnectionProfileData mailSetup = new MailConnectionProfileData(CurrentDirSyncConfig);

            // A profile id below 1 means no usable mail profile, and nothing is sent or logged.
            if (mailSetup.MailConnectionProfileId < 1) return;

            SendMail mailtosend = new SendMail(mailSetup);

            mailtosend.FromAddress = new MailAddressData(mailSetup.DefaultFromAddress, mailSetup.DefaultFriendlyName);

            mailtosend.StringToAddresses(CurrentDirSyncConfig.EMailFeedback.ToAddress, mailtosend.ToAddresses);

            // When no configured recipient passes CheckMailAddress, the mail is dropped without
            // notice.
            if (mailtosend.ToAddresses.Count == 0) return;

            mailtosend.Subject = Subject;
            mailtosend.BodyText = Body;

            bool mailResult = mailtosend.Send();

            // CalvoTor.DirSyncLogger must be set by this point, or this throws.
            CalvoTor.DirSyncLogger.LogIt(
                            CurrentDirSyncConfig,
                            "Outbound e-mail relayed on host: " + mailtosend.SendMailServer.MailServer + "  -  Successful: " + mailResult.ToString(),
                            Logger.LogLevel.DEBUG, 
                            Logger.LogType.FILELOG);
        }

        #endregion

        #region Enums for MailTools
        public enum FromPreSelector { PrivateMailNotAllowed = 0, PrivateMailAllowed = 1, PrivateMailPrefered = 2 };
        public enum FromSelector { unselected = 0, FromAddress = 1, AlternateFrom = 2 };
        #endregion

    }
}
