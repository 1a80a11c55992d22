namespace VALMEBEX.WebSync.Server {

	/// <summary>
	/// Provides access to the active stream.
	/// </summary>
	public class StreamInfo {

		private Message Message { get; set; }

		internal StreamInfo(Message message) {
			this.Message = message;
		}

		/// <summary>
		/// Checks if the active stream is a timout.
		/// </summary>
		/// <returns>True if the active stream is a timeout.</returns>
		public bool IsTimeout() {
			// A stream on the connect meta channel means the wait ended with no data, so it counts
			// as a timeout.
			return Message.Channel == MetaChannels.Connect;
		}

		/// <summary>
		/// Gets the channel the active stream.
		/// </summary>
		/// <value>
		/// The channel or null if the active stream is a timeout.
		/// </value>
		public string Channel {
			get {
				// A timeout reports no channel.
				if(Message.Channel == MetaChannels.Connect) {
					return null;
				}
				return Message.Channel;
			}
			// The setter writes straight to the message, so a hook can change where it goes.
			set { Message.Channel = value; }
		}

		/// <summary>
		/// Gets the data for the active stream in JSON format.
		/// </summary>
		/// <value>
		/// The data in JSON format.
		/// </value>
		public string DataJson {
			get { return Message.DataJson; }
			set { Message.DataJson = value; }
		}

		/// <summary>
		/// Gets the tag associated with the active match.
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
