namespace VALMEBEX.WebSync.Server {
	using System;

	/// <summary>
	/// Provides core functionality to the cached items.
	/// </summary>
	[Serializable]
	public abstract class CachedItem {

		/// <summary>
		/// Gets or sets the domain key for the cached item.
		/// </summary>
		/// <value>
		/// The domain key.
		/// </value>
		public Guid DomainKey { get; internal set; }

		/// <summary>
		/// The thread sync lock object.
		/// </summary>
		public Object SyncRoot = new Object();

		/// <summary>
		/// A parameterless constructor lets serializers build the item and set DomainKey
		/// afterwards.
		/// </summary>
		internal CachedItem() { }

		/// <summary>
		/// Initializes a new instance of the <see cref="CachedItem" /> class.
		/// </summary>
		/// <param name="domainKey">The domain the item is in.</param>
		public CachedItem(Guid domainKey) {
			this.DomainKey = domainKey;
		}

	}
}
