/*
 * Collects the parts of an outgoing e-mail and sends them through SmtpClient to the server of a
 * MailConnectionProfileData. The parts are the sender variants, the recipient lists, the subject,
 * a plain or HTML body and the attachment paths. The constructor runs Initialize so that every
 * address object and list exists before the profile is stored; Clear and Send both rely on this.
 * StringToAddresses fills a recipient list from a separated string, and Send builds a MailMessage,
 * tags it with a new MailMessageId and reports the outcome as a bool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Mail;
using System.Net;
using System.IO;

namespace CalvoTor.Mail
{
    public class SendMail
    {
        #region Constructors
        /// <summary>
        /// Initialize must run first: it installs an empty profile that the next line replaces.
        /// Running it afterwards would discard the given profile.
        /// </summary>
        public SendMail(MailConnectionProfileData MailServer)
        {
            this.Initialize();
            this.SendMailServer = MailServer;
        }
        #endregion

        #region private variables
        private MailConnectionProfileData sendMailServer;
        private List<string> documentsToAttach;
        private MailAddressData fromAddress;
        private MailAddressData alternateFrom;
        private MailTools.FromPreSelector fromPreSelection;
        private MailTools.FromSelector fromSelection;
        private MailAddressData replyToAddress;
        private MailAddressData senderAddress;
        private List<MailAddressData> toAddresses;
        private List<MailAddressData> ccAddresses;
        private List<MailAddressData> bccAddresses;
        private string subject;
        private string bodyText;
        private string bodyHTML;
        private string tempFileNameHTML;
        #endregion

        #region properties
        internal MailConnectionProfileData SendMailServer
        {
            get
            {
                return sendMailServer;
            }
            set
            {
                sendMailServer = value;
            }
        }

        internal List<string> DocumentsToAttach
        {
            get
            {
                return documentsToAttach;
            }
            set
            {
                documentsToAttach = value;
            }
        }

        internal MailAddressData FromAddress
        {
            get
            {
                return fromAddress;
            }
            set
            {
                fromAddress = value;
            }
        }

        internal MailAddressData AlternateFrom
        {
            get
            {
                return alternateFrom;
            }
            set
            {
                alternateFrom = value;
            }
        }

        internal MailTools.FromPreSelector FromPreSelection
        {
            get
            {
                return fromPreSelection;
            }
            set
            {
                fromPreSelection = value;
            }
        }

        internal MailTools.FromSelector FromSelection
        {
            get
            {
                return fromSelection;
            }
            set
            {
                fromSelection = value;
            }
        }

        internal MailAddressData ReplyToAddress
        {
            get
            {
                return replyToAddress;
            }
            set
            {
                replyToAddress = value;
            }
        }

        internal MailAddressData SenderAddress
        {
            get
            {
                return senderAddress;
            }
            set
            {
                senderAddress = value;
            }
        }

        internal List<MailAddressData> ToAddresses
        {
            get
            {
                return toAddresses;
            }
            set
            {
                toAddresses = value;
            }
        }

        internal List<MailAddressData> CcAddresses
        {
            get
            {
                return ccAddresses;
            }
            set
            {
                ccAddresses = value;
            }
        }

        internal List<MailAddressData> BccAddresses
        {
            get
            {
                return bccAddresses;
            }
            set
            {
                bccAddresses = value;
            }
        }

        public string Subject
        {
            get
            {
                return subject;
            }
            set
            {
                subject = value;
            }
        }

        public string BodyText
        {
            get
            {
                return bodyText;
            }
            set
            {
                bodyText = value;
            }
        }

        public string BodyHTML
        {
            get
            {
                return bodyHTML;
            }
            set
            {
                bodyHTML = value;
            }
        }

        public string TempFileNameHTML
        {
            get
            {
                return tempFileNameHTML;
            }
            set
            {
                tempFileNameHTML = value;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Clears all internal variables
        /// </summary>
        public void Clear()
        {
            // Resets in place, so every object and list created by Initialize must still be set. A
            // property assigned null in the meantime makes this throw.
            this.Subject = "";
            this.BodyHTML = "";
            this.BodyText = "";
            // SendMailServer is the same object that was passed to the constructor, so this also
            // empties it for any other holder.
            this.SendMailServer.Clear();
            this.FromAddress.Clear();
            this.AlternateFrom.Clear();
            this.FromPreSelection = MailTools.FromPreSelector.PrivateMailNotAllowed;
            // Clear leaves FromSelection unselected, while Initialize chooses FromAddress. Send
            // treats both alike, because only AlternateFrom switches the sender.
            this.FromSelection = MailTools.FromSelector.unselected;
            this.ReplyToAddress.Clear();
            this.SenderAddress.Clear();
            this.DocumentsToAttach.Clear();
            this.ToAddresses.Clear();
            this.CcAddresses.Clear();
            this.BccAddresses.Clear();
            this.TempFileNameHTML = "";
        }

        /// <summary>
        /// Initialize all internal data structures: is fired from the constructor
        /// </summary>
        private void Initialize()
        {
            this.Subject = "";
            this.BodyHTML = "";
            this.BodyText = "";
            this.SendMailServer = new MailConnectionProfileData();
            this.FromAddress = new MailAddressData();
            this.AlternateFrom = new MailAddressData();
            this.FromPreSelection = MailTools.FromPreSelector.PrivateMailNotAllowed;
            this.FromSelection = MailTools.FromSelector.FromAddress;
            this.ReplyToAddress = new MailAddressData();
            this.SenderAddress = new MailAddressData();
            this.DocumentsToAttach = new List<string>();
            this.ToAddresses = new List<MailAddressData>();
            this.CcAddresses = new List<MailAddressData>();
            this.BccAddresses = new List<MailAddressData>();
            this.TempFileNameHTML = "";
        }
        #endregion

        #region inhouse methods

        private void AddAddresses(List<MailAddressData> source, System.Net.Mail.MailAddressCollection target)
        {
            for (int i = 0; i < source.Count; i++)
            {
                // Each entry becomes a MailAddress. An empty or malformed address throws from that
                // constructor, and since Send catches only SmtpException, the error propagates out
                // of Send.
                target.Add(new MailAddress(source[i].Address, source[i].DisplayName));
            }
        }

        private Attachment CreateAttachment(string filePath)
        {
            // A path to a missing file gives null instead of an exception, and Send skips it.
            if (!File.Exists(filePath)) return null;

            FileInfo fi = new FileInfo(filePath);
            String extension = fi.Extension.ToLower();
            // The extension is lower-cased first, so ".PDF" and ".pdf" both get the PDF media
            // type. Other files get whatever type the Attachment constructor picks.
            if (extension == ".pdf")
            {
                return new Attachment(filePath, System.Net.Mime.MediaTypeNames.Application.Pdf);
            }
            else
            {
                return new Attachment(filePath);
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Returns true once the server has accepted the message. It returns false after an
        /// SmtpException, which is logged as a warning. Other exceptions raised while building the
        /// message are not caught here.
        /// </summary>
        public bool Send()
        {
            try
            {
                MailMessage mail = new MailMessage();
                MailMessageId mailMsgId = new MailMessageId();
                MailDeliveryNotification mdn = new MailDeliveryNotification(mailMsgId, MailDeliveryNotification.MailDeliveryStatus.RelayPending);

                mail.From = new MailAddress(this.FromAddress.Address, this.FromAddress.DisplayName);

                // The alternate address replaces From only when AlternateFrom is selected
                // explicitly.
                if (this.FromSelection == MailTools.FromSelector.AlternateFrom)
                {
                    mail.From = new MailAddress(this.AlternateFrom.Address, this.AlternateFrom.DisplayName); ;
                }

                // Reply-To and Sender are added only when their address is non-blank, so cleared
                // address objects add no headers.
                if (ReplyToAddress.Address.Trim().Length > 0)
                {
                    mail.ReplyToList.Add(new MailAddress(this.ReplyToAddress.Address, this.ReplyToAddress.DisplayName)); ;
                }

                if (SenderAddress.Address.Trim().Length > 0)
                {
                    mail.Sender = new MailAddress(this.SenderAddress.Address, this.SenderAddress.DisplayName);
                }
                
                this.AddAddresses(this.ToAddresses, mail.To);
                this.AddAddresses(this.CcAddresses, mail.CC);
                this.AddAddresses(this.BccAddresses, mail.Bcc);

                mail.Subject = this.Subject;
                // Both headers carry the MailMessageId text, which for a fresh id is the bare GUID
                // string.
                mail.Headers.Add("Message-ID", mailMsgId.MessageIdMail);
                mail.Headers.Add("X-Dravotec-Message-ID", mailMsgId.MessageIdMail);

                // Only one body is sent. A non-blank HTML body wins, and BodyText is then ignored.
                if (this.BodyHTML.Trim().Length == 0)
                {
                    mail.IsBodyHtml = false;
                    mail.Body = this.BodyText;
                }
                else
                {
                    mail.IsBodyHtml = true;
                    mail.Body = this.BodyHTML;
                }

                for (int i = 0; i < this.DocumentsToAttach.Count; i++)
                {
                    // CreateAttachment returns null for a missing file, which is skipped.
                    Attachment attachment = this.CreateAttachment(this.DocumentsToAttach[i]);
                    if (attachment != null)
                    {
                        mail.Attachments.Add(attachment);
                    }
                }

                SmtpClient smtpClient = new SmtpClient(this.SendMailServer.MailServer);
                // A port of zero or less keeps the SmtpClient default port.
                if (this.SendMailServer.Port > 0)
                {
                    smtpClient.Port = this.SendMailServer.Port;
                }
                
                smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                
                smtpClient.UseDefaultCredentials = SendMailServer.UseDefaultCredentials;
                
                // The login, the password decrypted by EncryptionHelper, the SSL setting and the
                // delivery-response header are applied only when the profile does not use default
                // credentials.
                if (!smtpClient.UseDefaultCredentials)
                {
                    NetworkCredential networkCreds = new NetworkCredential(this.SendMailServer.Login, EncryptionHelper.DecryptString(this.SendMailServer.Password));
                    
                    smtpClient.Credentials = networkCreds;
                    smtpClient.EnableSsl = this.SendMailServer.EnableSSL;
                    
                    smtpClient.UseDefaultCredentials = SendMailServer.UseDefaultCredentials;
                    
                    if (this.SendMailServer.ServerWithDeliveryResponse)
                    {
                        mail.Headers.Add("X-SiriusMail-Message-Id", mailMsgId.MessageId.ToString());
                    }
                }
                
                try
                {
                    smtpClient.Send(mail);
                }
                finally
                {
                    // The message, its attachment files and the client are released whether or
                    // not sending succeeds.
                    mail.Dispose();
                    smtpClient.Dispose();
                }
            }
            catch (SmtpException se)
            {
                // No config is passed to the logger. The full exception text, including the stack
                // trace, is wrapped in braces on separate lines.
                CalvoTor.DirSyncLogger.LogIt(null,
                    "Error sending mail: " + Environment.NewLine + "{" + Environment.NewLine + se.ToString() + Environment.NewLine + "}",
                    Logger.LogLevel.WARN,
                    Logger.LogType.BOTH);
                return false;
            }
            return true;
        }



        public System.IO.Stream HTMLBodyToStream()
        {            
                // Encodes the HTML body as UTF-8 into a new stream positioned at its start, which
                // the caller then owns.
                byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(bodyHTML);
                System.IO.Stream stream = new MemoryStream(byteArray);

                return stream;
        }

        public void ClearTempFiles()
        {
            // Nothing happens for a blank name or a file that no longer exists. The stored name is
            // kept after deletion.
            if ((tempFileNameHTML.Trim().Length > 0) && (File.Exists(tempFileNameHTML)))
            {
                File.Delete(tempFileNameHTML);
            }
        }




        public void StringToAddresses(string AddressString, List<MailAddressData> AddressList)
        {
            int commaPos = - 1;
            string mailAddress = "";
            while (AddressString.Trim().Length > 0)
            {
                commaPos = AddressString.IndexOf(",");
                if (commaPos >= 0)
                {
                    mailAddress = AddressString.Substring(0, commaPos);
                    if (MailTools.CheckMailAddress(mailAddress))
                    {
                        AddressList.Add(new MailAddressData(mailAddress));
                    }
                    AddressString = AddressString.Substring(commaPos + 1);
                }
                else
                {
                    commaPos = AddressString.IndexOf(";");
                    if (commaPos >= 0)
                    {
                        mailAddress = AddressString.Substring(0, commaPos);
                        if (MailTools.CheckMailAddress(mailAddress))
                        {
                            AddressList.Add(new MailAddressData(mailAddress));
                        }
                        AddressString = AddressString.Substring(commaPos + 1);
                    }
                    else
                    {
                        // Each pass either cuts the text up to a separator or empties it, so the
                        // loop ends. A trailing separator leaves a blank remainder, which stops
                        // the loop.
                        if (AddressString.Trim().Length > 0)
                        {
                            mailAddress = AddressString.Trim();
                            if (MailTools.CheckMailAddress(mailAddress))
                            {
                                AddressList.Add(new MailAddressData(mailAddress));
                            }
                            AddressString = "";
                        }
                    }
                }
            }
        }
        #endregion
    }
}
