/*
 * Generates a GUID for a message and renders it into the text form carried by the message headers.
 * The constructor creates the first id.
 */
using System;

namespace CalvoTor.Mail
{
    class MailMessageId
    {
        #region Constructor(s)
        public MailMessageId()
        {
            this.GetNewId();
        }
        #endregion

        #region private variables
        private Guid messageId;
        private string messageIdMail;
        #endregion

        #region properties
        public Guid MessageId
        {
            get
            {
                return messageId;
            }
            set
            {
                messageId = value;
            }
        }

        public string MessageIdMail
        {
            get
            {
                return messageIdMail;
            }
            set
            {
                messageIdMail = value;
            }
        }
        #endregion


        #region Methods

        /// <summary>
        /// Creates a new MessageId and puts it into the MessageIdMail
        /// </summary>
        public void GetNewId()
        {
            this.MessageId = Guid.NewGuid();

            // A missing or blank template becomes the bare placeholder, so a fresh object's
            // MessageIdMail ends up as just the GUID string.
            if (this.MessageIdMail == null) this.MessageIdMail = "[GUID]";
            if (this.MessageIdMail.Trim().Length == 0) this.MessageIdMail = "[GUID]";

            // Only a template still holding "[GUID]" is rewritten; for example, "<[GUID]@host>"
            // becomes "<guid@host>". A second call changes MessageId but keeps the first GUID in
            // MessageIdMail, unless a new template was set first.
            this.MessageIdMail = this.MessageIdMail.Replace("[GUID]", this.MessageId.ToString());
        }
        #endregion
    }
}
