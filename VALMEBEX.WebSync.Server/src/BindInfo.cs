namespace VALMEBEX.WebSync.Server
{
    /// <summary>Bind info for a client to bind and unbind records.</summary>
    public class BindInfo
    {
        #region Members

        /// <summary>
        /// Every property reads and writes straight through to this message, so values set here
        /// land on the message itself.
        /// </summary>
        private Message Message { get; set; }

        #endregion Members


        #region Constructors

        /// <summary>Initializes a new instance of the <see cref="BindInfo"/> class.</summary>
        /// <param name="message">The message.</param>
        internal BindInfo(Message message)
        {
            this.Message = message;
        }

        #endregion Constructors


        #region Properties

        /// <summary>Gets or sets the record to bind.</summary>
        public Record Record
        {
            // Record/Records and Key/Keys are separate fields of the message; setting one never
            // clears the others.
            get { return Message.Record; }
            set { Message.Record = value; }
        }

        /// <summary>Gets or sets the records to bind.</summary>
        public Record[] Records
        {
            get { return Message.Records; }
            set { Message.Records = value; }
        }

        /// <summary>Gets or sets the key to unbind.</summary>
        public string Key
        {
            get { return Message.Key; }
            set { Message.Key = value; }
        }

        /// <summary>Gets or sets the keys to unbind.</summary>
        public string[] Keys
        {
            get { return Message.Keys; }
            set { Message.Keys = value; }
        }

        #endregion Properties
    }
}
