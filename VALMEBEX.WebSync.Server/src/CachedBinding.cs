using System;
using System.Collections.Generic;

namespace VALMEBEX.WebSync.Server
{
	/// <summary>
	/// Represents a record binding stored in the cache.
	/// </summary>
	[Serializable()]
	public class CachedBinding : CachedItem
	{
		/// <summary>
		/// Gets the record key.
		/// </summary>
		public string RecordKey { get; internal set; }

		/// <summary>
		/// Guards ClientIds; every access that reads or changes the set while others may write
		/// should hold this lock.
		/// </summary>
		private object ClientIdsLock = new object();
		/// <summary>
		/// A set, so a client bound twice to the same record appears once and removing an unbound
		/// id does nothing.
		/// </summary>
		internal HashSet<Guid> ClientIds = new HashSet<Guid>();

		/// <summary>
		/// Parameterless constructor leaves RecordKey null; callers such as the deserializer are
		/// expected to fill it in.
		/// </summary>
		internal CachedBinding() { }
		/// <summary>
		/// Initializes a new instance of the CachedBinding class.
		/// </summary>
		/// <param name="recordKey">The record key.</param>
		/// <param name="domainKey">The domain key.</param>
		public CachedBinding(string recordKey, Guid domainKey)
			: base(domainKey)
		{
			this.RecordKey = recordKey;
		}

		/// <summary>
		/// Adds the client id to this binding.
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
		/// Removes the client id from this binding.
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
				// Snapshot taken under the lock, so the returned list does not change when clients
				// bind or unbind later.
				clientIds = new List<Guid>(this.ClientIds);
			}
			return clientIds;
		}

		/// <summary>
		/// Counts the client ids.
		/// </summary>
		/// <returns></returns>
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
		/// <param name="cachedBinding">The object to return a JSON representation of.</param>
		/// <returns></returns>
		public static string ToJson(CachedBinding cachedBinding) { return Serializer.SerializeCachedBinding(cachedBinding); }

		/// <summary>
		/// Returns a cached binding from the specified JSON.
		/// </summary>
		/// <param name="cachedBindingJson">The JSON to return an object from.</param>
		/// <returns>A cached binding.</returns>
		public static CachedBinding FromJson(string cachedBindingJson) { return Serializer.DeserializeCachedBinding(cachedBindingJson); }
	}
}
