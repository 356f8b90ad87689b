/*
 * Carries the delivery state of one outgoing message: its MailMessageId, a MailDeliveryStatus, an
 * optional timestamp, and the user and mail connection profile it belongs to. The constructor
 * first resets every field through Clear and then sets the message id and status. The timestamp
 * therefore stays null and both ids stay -1 until a caller assigns them.
 */
using System;

namespace CalvoTor.Mail
{
    class MailDeliveryNotification
    {
        #region Constructor(s)
        public MailDeliveryNotification(MailMessageId MailMsgId, MailDeliveryStatus Status)
        {
            this.Clear();
            this.MessageId = MailMsgId;
            this.DeliveryStatus = Status;
        }
        #endregion

        #region private variables
        private MailDeliveryStatus deliveryStatus;
        private MailMessageId messageId;
        /// <summary>
        /// Nullable so that "no time recorded" can be told apart from any real time; Clear sets it
        /// back to null.
        /// </summary>
        private DateTime? timeStamp;
        private long userId;
        private long mailConnectionProfileId;
        #endregion

        #region properties
        internal MailDeliveryStatus DeliveryStatus
        {
            get
            {
                return deliveryStatus;
            }
            set
            {
                deliveryStatus = value;
            }
        }

        internal MailMessageId MessageId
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

        public DateTime? TimeStamp
        {
            get
            {
                return timeStamp;
            }
            set
            {
                timeStamp = value;
            }
        }

        public long UserId
        {
            get
            {
                return userId;
            }
            set
            {
                userId = value;
            }
        }

        public long MailConnectionProfileId
        {
            get
            {
                return mailConnectionProfileId;
            }
            set
            {
                mailConnectionProfileId = value;
            }
        }
        #endregion


        #region Methods


        /// <summary>
        /// Clears all internal variables
        /// </summary>
        public void Clear()
        {
            this.DeliveryStatus = MailDeliveryStatus.NoStatus;
            this.MessageId = null;
            this.TimeStamp = null;
            // Because the ids are not nullable, -1 is the value that marks an id not yet assigned.
            this.UserId = -1;
            this.MailConnectionProfileId = -1;
        }

        #endregion



        /// <summary>
        /// Statuses come in a relay stage and a final stage, each with Pending, TempError and
        /// Error. NoStatus is the value Clear sets.
        /// </summary>
        public enum MailDeliveryStatus
        {
            NoStatus = 0,

            RelayPending = 1,
            RelayTempError = 2,
            RelayError = 3,

            FinalPending = 4,
            FinalTempError = 5,
            FinalError = 6,

            FinalDeliveryConfirmed = 9
        }
    }
}
