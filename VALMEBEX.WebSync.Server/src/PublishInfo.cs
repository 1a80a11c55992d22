namespace VALMEBEX.WebSync.Server {
	using System;

	/// <summary>
	/// Provides access to the active publish.
	/// </summary>
	public class PublishInfo {

		private Message Message { get; set; }

		internal PublishInfo(Message message) {
			this.Message = message;
		}

		/// <summary>
		/// Gets the channel the active publish is sending to.
		/// </summary>
		/// <value>
		/// The channel the publish is sending to.
		/// </value>
		public string Channel {
			get { return Message.Channel; }
			// A hook can redirect the publish by changing this value.
			set { Message.Channel = value; }
		}

		/// <summary>
		/// Gets the data for the active publish in JSON format.
		/// </summary>
		/// <value>
		/// The data in JSON format.
		/// </value>
		public string DataJson {
			get { return Message.DataJson; }
			set { Message.DataJson = value; }
		}

		/// <summary>
		/// Gets the data for the active publish in binary format.
		/// </summary>
		/// <value>
		/// The data in binary format.
		/// </value>
		public Byte[] DataBytes {
			get { return Message.DataBytes; }
			set { Message.DataBytes = value; }
		}

		/// <summary>
		/// Gets the tag associated with the active publish.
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
