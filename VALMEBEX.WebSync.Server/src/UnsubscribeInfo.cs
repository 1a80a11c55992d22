namespace VALMEBEX.WebSync.Server
{
	/// <summary>
	/// Provides unsubscribe information.
	/// </summary>
	public class UnsubscribeInfo
	{
		private Message Message { get; set; }

		/// <summary>
		/// Holds the message itself; setting Channel, Channels or Tag changes the message that is
		/// later forwarded.
		/// </summary>
		internal UnsubscribeInfo(Message message) { Message = message; }

		/// <summary>
		/// Gets or sets a channel.
		/// </summary>
		public string Channel { get { return this.Message.Channel; } set { this.Message.Channel = value; } }
		/// <summary>
		/// Gets or sets an array of channels.
		/// </summary>
		public string[] Channels { get { return this.Message.Channels; } set { this.Message.Channels = value; } }
		/// <summary>
		/// Gets or sets a tag.
		/// </summary>
		public string Tag { get { return this.Message.Tag; } set { Message.Tag = value; } }
	}
}
