namespace VALMEBEX.WebSync.Server
{
	/// <summary>
	/// Provides unbind information.
	/// </summary>
	public class UnbindInfo
	{
		/// <summary>
		/// Every property below reads and writes through to this message, so changes made in a hook
		/// alter the message that is forwarded.
		/// </summary>
		private Message Message { get; set; }

		internal UnbindInfo(Message message) { this.Message = message; }

		/// <summary>
		/// Gets or sets a record.
		/// </summary>
		public Record Record { get { return this.Message.Record; } set { this.Message.Record = value; } }
		/// <summary>
		/// Gets or sets an array of records.
		/// </summary>
		public Record[] Records { get { return this.Message.Records; } set { this.Message.Records = value; } }
		/// <summary>
		/// Gets or sets a key.
		/// </summary>
		public string Key { get { return this.Message.Key; } set { this.Message.Key = value; } }
		/// <summary>
		/// Gets or sets an array of keys.
		/// </summary>
		public string[] Keys { get { return this.Message.Keys; } set { this.Message.Keys = value; } }
	}
}
