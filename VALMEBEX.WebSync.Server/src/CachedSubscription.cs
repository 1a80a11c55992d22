using System;
using System.Collections.Generic;

namespace VALMEBEX.WebSync.Server
{
	/// <summary>
	/// Represents a channel subscription stored in the cache.
	/// </summary>
	[Serializable()]
	public class CachedSubscription : CachedItem
	{
		/// <summary>
		/// Gets the channel.
		/// </summary>
		public string Channel { get; internal set; }

		/// <summary>
		/// Guards ClientIds; every access that reads or changes the set while others may write
		/// should hold this lock.
		/// </summary>
		private object ClientIdsLock = new object();
		/// <summary>
		/// A set, so adding the same client id twice keeps one entry and removing an absent id does
		/// nothing.
		/// </summary>
		internal HashSet<Guid> ClientIds = new HashSet<Guid>();

		/// <summary>
		/// Parameterless constructor leaves Channel null; callers such as the deserializer are
		/// expected to fill it in.
		/// </summary>
		internal CachedSubscription() { }
		/// <summary>
		/// Initializes a new instance of the CachedSubscription class.
		/// </summary>
		/// <param name="channel">The channel.</param>
		/// <param name="domainKey">The domain key.</param>
		public CachedSubscription(string channel, Guid domainKey)
			: base(domainKey)
		{
			this.Channel = channel;
		}

		/// <summary>
		/// Adds the client id to this subscription.
		/// </summary>
		/// <param name="clientId">The client id.</param>
		public void Add(Guid clientId)
		{
			lock (this.ClientIdsLock)
			{
				this.ClientIds.Add(clientId);
			}
		}

		/// <summary>
		/// Removes the client id from this subscription.
		/// </summary>
		/// <param name="clientId">The client id.</param>
		public void Remove(Guid clientId)
		{
			lock (this.ClientIdsLock)
			{
				this.ClientIds.Remove(clientId);
			}
		}

		/// <summary>
		/// Gets the client ids.
		/// </summary>
		/// <returns>The client ids.</returns>
		public List<Guid> GetClientIds()
		{
			List<Guid> clientIds;
			lock (this.ClientIdsLock)
			{
				// Copies the set under the lock so callers can enumerate the result while other
				// threads keep adding or removing ids.
				clientIds = new List<Guid>(this.ClientIds);
			}
			return clientIds;
		}

		/// <summary>
		/// Counts the client ids.
		/// </summary>
		public int GetClientIdCount()
		{
			lock (this.ClientIdsLock)
			{
				return this.ClientIds.Count;
			}
		}

		/// <summary>
		/// Returns the JSON representation of the object.
		/// </summary>
		/// <returns></returns>
		public string ToJson() { return ToJson(this); }

		/// <summary>
		/// Returns the JSON representation of the specified object.
		/// </summary>
		/// <param name="cachedSubscription">The object to return a JSON representation of.</param>
		/// <returns></returns>
		public static string ToJson(CachedSubscription cachedSubscription) { return Serializer.SerializeCachedSubscription(cachedSubscription); }

		/// <summary>
		/// Returns a cached subscription from the specified JSON.
		/// </summary>
		/// <param name="cachedSubscriptionJson">The JSON to return an object from.</param>
		/// <returns>A cached subscription.</returns>
		public static CachedSubscription FromJson(string cachedSubscriptionJson) { return Serializer.DeserializeCachedSubscription(cachedSubscriptionJson); }
	}
}
