using System;
namespace VALMEBEX.WebSync.Server
{
	/// <summary>
	/// This class is used to build a key for the cache in order to cache data across domains.
	/// </summary>
	internal class CacheKey<T>
	{
		/// <summary>
		/// Gets or sets the key value.
		/// </summary>
		public T Key { get; set; }
		/// <summary>
		/// Gets or sets the domain key value.
		/// </summary>
		public Guid DomainKey { get; set; }
		/// <summary>
		/// Constructs an instance of the CacheKey class.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="domainKey">The domain key.</param>
		public CacheKey(T key, Guid domainKey)
		{
			Key = key;
			DomainKey = domainKey;
		}
		/// <summary>
		/// Returns the hash code.
		/// </summary>
		/// <returns>The hash code.</returns>
		public override int GetHashCode()
		{
			// A null Key adds nothing, so such keys hash on the domain alone, which agrees with
			// the null rule in the equality operator.
			int hashCode = 17;

			if (Key != null)
				hashCode = ((hashCode * 23) + Key.GetHashCode());
			hashCode = ((hashCode * 23) + DomainKey.GetHashCode());
			return hashCode;
		}
		/// <summary>
		/// Returns whether the two instances are equal.
		/// </summary>
		/// <param name="obj">The other instance.</param>
		/// <returns>The equality result.</returns>
		public override bool Equals(object obj)
		{
			CacheKey<T> other = obj as CacheKey<T>;
			return (other == this);
		}
		/// <summary>
		/// Returns whether the two specified instances are equal.
		/// </summary>
		/// <param name="obj1">The first instance.</param>
		/// <param name="obj2">The second instance.</param>
		/// <returns>The equality result.</returns>
		public static bool operator ==(CacheKey<T> obj1, CacheKey<T> obj2)
		{
			// The casts to object below keep these null checks from calling this operator
			// recursively.
			if (Object.ReferenceEquals(obj1, obj2))
				return true;
			else if (((object)obj1 == null) && ((object)obj2 == null))
				return true;
			else if (((object)obj1 == null) || ((object)obj2 == null))
				return false;

			// Keys with a null Key match only another null Key in the same domain; null against
			// non-null is never equal.
			if ((obj1.Key == null) || (obj2.Key == null))
			{
				if ((obj1.DomainKey.Equals(obj2.DomainKey)) && (obj1.Key == null) && (obj2.Key == null))
					return true;
				return false;
			}

			// The domain is compared before the key, so equal keys under different domains stay
			// separate cache entries.
			if (obj1.DomainKey.Equals(obj2.DomainKey))
				return obj1.Key.Equals(obj2.Key);
			return false;
		}
		/// <summary>
		/// Returns whether the two specified instances are not equal.
		/// </summary>
		/// <param name="obj1">The first instance.</param>
		/// <param name="obj2">The second instance.</param>
		/// <returns>The equality result.</returns>
		public static bool operator !=(CacheKey<T> obj1, CacheKey<T> obj2)
		{
			return !(obj1 == obj2);
		}
	}
}
