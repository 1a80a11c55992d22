namespace VALMEBEX.WebSync.Server {
	using System;
	using System.Collections.Specialized;
	using VALMEBEX.Server;

	/// <summary>
	/// Provides information from a server stream.
	/// </summary>
	public class State {

		/// <summary>
		/// Gets or sets the context.
		/// </summary>
		/// <value>
		/// The context.
		/// </value>
		public WebSyncContext Context { get; set; }
		/// <summary>
		/// Gets or sets the request headers.
		/// </summary>
		/// <value>
		/// The request headers.
		/// </value>
		public NameValueCollection RequestHeaders { get; set; }
		/// <summary>
		/// Gets or sets the domain key for the current request.
		/// </summary>
		/// <value>
		/// The domain key.
		/// </value>
		public Guid DomainKey { get; set; }
		/// <summary>
		/// Gets or sets the domain name for the current request.
		/// </summary>
		/// <value>
		/// The domain name.
		/// </value>
		public string DomainName { get; set; }
		/// <summary>
		/// Gets or sets the session's access level for the current requested operation.
		/// </summary>
		/// <value>
		/// The session's access level.
		/// </value>
		public SessionAccessLevel SessionAccessLevel { get; set; }
		/// <summary>
		/// Gets or sets the client request JSON string.
		/// </summary>
		/// <value>
		/// The client request.
		/// </value>
		public String RequestJson { get; set; }
		/// <summary>
		/// Gets or sets the client request binary bytes.
		/// </summary>
		/// <value>
		/// The client request.
		/// </value>
		public Byte[] RequestBytes { get; set; }

	}

}
