namespace VALMEBEX.WebSync.Server {
	/// <summary>
	/// Provides access to the active subscription.
	/// </summary>
	public class SubscribeInfo {

		private Message Message { get; set; }

		internal SubscribeInfo(Message message) {
			this.Message = message;
		}

		/// <summary>
		/// Gets the channel the active subscription is using.
		/// </summary>
		/// <value>
		/// The channel.
		/// </value>
		public string Channel {
			get { return Message.Channel; }
			set { Message.Channel = value; }
		}

		/// <summary>
		/// Gets the channels the active subscription is using.
		/// </summary>
		/// <value>
		/// The channels.
		/// </value>
		public string[] Channels {
			get { return Message.Channels; }
			// Channels and Channel are separate message fields; setting one does not change the
			// other.
			set { Message.Channels = value; }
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
