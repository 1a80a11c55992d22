/*
 * Generic cache contract storing items of type T under keys of type K, grouped by a Guid domain
 * key. One Select overload returns a lock handle of type L, which Update, the second Delete and
 * Unlock accept.
 */
namespace VALMEBEX.WebSync.Server {

    using System;

    public interface ICacheAccessor<T, K, L> {

        #region Methods

        Guid[] GetDomainKeys();

        Boolean Insert(K key, Guid domainKey, T item);

        T Select(K key, Guid domainKey);

        T Select(K key, Guid domainKey, out L lockHandle);

        T[] Select(Guid domainKey);

        T[] Select(K[] keys, Guid domainKey);

        void Update(K key, Guid domainKey, T item, L lockHandle);

        Boolean Delete(K key, Guid domainKey, T item);

        Boolean Delete(K key, Guid domainKey, T item, L lockHandle);

        void Unlock(K key, Guid domainKey, T item, L lockHandle);

        #endregion

    }
}
