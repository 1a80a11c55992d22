namespace VALMEBEX.WebSync.Server {
	using System;

	/// <summary>
	/// Provides access to the active notify.
	/// </summary>
	public class NotifyInfo {

		private Message Message { get; set; }

		internal NotifyInfo(Message message) {
			this.Message = message;
		}

		/// <summary>
		/// Gets the client id the active notify is sending to.
		/// </summary>
		/// <value>
		/// The client id.
		/// </value>
		public Guid? ClientId {
			get { return Message.NotifyClientId; }
			// Setting a client id here sends the message to that client alone, not to the channel
			// subscribers.
			set { Message.NotifyClientId = value; }
		}

		/// <summary>
		/// Gets the data for the active notify in JSON format.
		/// </summary>
		/// <value>
		/// The data in JSON format.
		/// </value>
		public string DataJson {
			get { return Message.DataJson; }
			set { Message.DataJson = value; }
		}

		/// <summary>
		/// Gets the data for the active notify in binary format.
		/// </summary>
		/// <value>
		/// The data in binary format.
		/// </value>
		public Byte[] DataBytes {
			get { return Message.DataBytes; }
			set { Message.DataBytes = value; }
		}

		/// <summary>
		/// Gets the tag associated with the active notify.
		/// </summary>
		/// <value>
		/// The tag.
		/// </value>
		public string Tag {
			get { return Message.Tag; }
			set { Message.Tag = value; }
		}

	}

}
