namespace VALMEBEX.WebSync.Server {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// Provides a mapping from a subscription request to a response.
	/// </summary>
	[Serializable]
	public class Subscriptions : IEnumerable<Subscription> {

		/// <summary>
		/// The hash set storing the responses.
		/// </summary>
		private HashSet<Subscription> Hash;

		/// <summary>
		/// Initializes a new instance of the <see cref="Subscriptions"/> class.
		/// </summary>
		public Subscriptions() {
			this.Hash = new HashSet<Subscription>();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Subscriptions"/> class.
		/// </summary>
		/// <param name="subscriptions">The subscriptions to add.</param>
		public Subscriptions(IEnumerable<Subscription> subscriptions) {
			// Duplicates in the input are collapsed by Subscription equality.
			this.Hash = new HashSet<Subscription>(subscriptions);
		}

		/// <summary>
		/// Clones the current instance and returns a new instance.
		/// </summary>
		/// <returns>A new instance.</returns>
		public Subscriptions Clone() {
			// Each entry is duplicated so the clone shares no Subscription objects with this
			// instance.
			Subscriptions subscriptions = new Subscriptions();
			foreach(Subscription subscription in Hash) {
				subscriptions.Add(subscription.Duplicate());
			}
			return subscriptions;
		}

		/// <summary>
		/// Gets the count of the subscriptions stored.
		/// </summary>
		public int Count {
			get {
				return this.Hash.Count;
			}
		}

		/// <summary>
		/// Adds the specified subscription to the instance.
		/// </summary>
		/// <param name="subscription">The subscription to add.</param>
		/// <returns>True if the subscription was added, otherwise false if it already exists.</returns>
		public Boolean Add(Subscription subscription) {
			return this.Hash.Add(subscription);
		}

		/// <summary>
		/// Removes the specified subscription in the instance.
		/// </summary>
		/// <param name="subscription">The subscription to add.</param>
		/// <returns>True if the subscription was removed, otherwise false if it did not exists.</returns>
		public Boolean Remove(Subscription subscription) {
			return this.Hash.Remove(subscription);
		}

		/// <summary>
		/// This is a linear scan, since the set is keyed on whole subscriptions and not on the
		/// channel alone.
		/// </summary>
		public Boolean ContainsChannel(String channel) {
			foreach(Subscription subscription in Hash) {
				if(subscription.Channel == channel) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Gets the subscriptions.
		/// </summary>
		/// <returns>An array of subscriptions.</returns>
		public Subscription[] GetSubscriptions() {
			return this.Hash.ToArray();
		}

		/// <summary>
		/// Gets the channels.
		/// </summary>
		/// <returns>An array of channels.</returns>
		public string[] GetChannels() {
			// The same channel under different tags appears once; the order is not defined.
			HashSet<String> channels = new HashSet<String>();
			foreach(Subscription subscription in Hash) {
				channels.Add(subscription.Channel);
			}
			return channels.ToArray();
		}

		/// <summary>
		/// Returns an enumerator that iterates through the collection.
		/// </summary>
		/// <returns>
		/// A <see cref="IEnumerator{T}" /> that can be used to iterate through the collection.
		/// </returns>
		public IEnumerator<Subscription> GetEnumerator() {
			return this.Hash.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return this.Hash.GetEnumerator();
		}

		/// <summary>
		/// Serialization goes through the shared Serializer, so the JSON shape is the one it
		/// defines.
		/// </summary>
		public String ToJson() {
			return ToJson(this);
		}

		public static String ToJson(Subscriptions subscriptions) {
			return Serializer.SerializeSubscriptions(subscriptions);
		}

		public static Subscriptions FromJson(String subscriptionsJson) {
			return Serializer.DeserializeSubscriptions(subscriptionsJson);
		}

	}
}
