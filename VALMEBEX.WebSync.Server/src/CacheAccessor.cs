/*
 * Keeps cached items in one in-memory Hashtable keyed by an item key paired with a domain GUID,
 * and records in a second table each domain GUID any call has used. Inserts and deletes take
 * CacheLock, domain registration takes DomainKeysLock, and per-item locking uses the monitor on
 * each item's SyncRoot. A caller that gets an item from the Select overload with lockHandle holds
 * that monitor and must pass the handle back to Update, Unlock or the Delete overload that takes
 * it, on the same thread, to release it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace VALMEBEX.WebSync.Server
{
    internal class CacheAccessor<T, K> : ICacheAccessor<T, K, object> where T : CachedItem
    {
        private Hashtable Cache = new Hashtable();
        private object CacheLock = new object();
        private Hashtable DomainKeys = new Hashtable();
        private object DomainKeysLock = new object();

        /// <summary>
        /// Builds the composite key and also registers the domain, so lookups and deletes record a
        /// domain just as inserts do; nothing in this class removes a registered domain.
        /// </summary>
        private CacheKey<K> GetItemKey(K key, Guid domainKey)
        {
            if (DomainKeys[domainKey] == null)
            {
                lock (DomainKeysLock)
                    DomainKeys[domainKey] = true;
            }
            return new CacheKey<K>(key, domainKey);
        }

        public Guid[] GetDomainKeys()
        {
            Guid[] domainKeys;
            // Copies the keys under DomainKeysLock so the returned array is a snapshot that later
            // registrations do not change.
            lock (DomainKeysLock)
            {
                domainKeys = new Guid[DomainKeys.Count];
                int i = 0;
                foreach (object key in DomainKeys.Keys)
                {
                    domainKeys[i] = (Guid)key;
                    i++;
                }
            }
            return domainKeys;
        }

        public bool Insert(K key, Guid domainKey, T item)
        {
            CacheKey<K> itemKey = GetItemKey(key, domainKey);
            lock (CacheLock)
            {
                // Returns false on a duplicate key rather than overwriting, so the first item
                // inserted for a key in a domain stays.
                if (Cache.ContainsKey(itemKey))
                    return false;
                Cache.Add(itemKey, item);
            }
            return true;
        }

        public T Select(K key, Guid domainKey)
        {
            CacheKey<K> itemKey = GetItemKey(key, domainKey);
            T item = Cache[itemKey] as T;
            return item;
        }

        public T Select(K key, Guid domainKey, out object lockHandle)
        {
            T item = Select(key, domainKey);
            if (item == null)
            {
                lockHandle = null;
                return null;
            }
            lockHandle = item.SyncRoot;
            // The monitor stays held after return; a null result takes no lock and gives a null
            // handle.
            Monitor.Enter(lockHandle);
            return item;
        }

        public T[] Select(Guid domainKey)
        {
            List<T> itemList = new List<T>();
            lock (CacheLock)
            {
                // Scans every cached item and filters by the item's own DomainKey, not by the key
                // it was stored under.
                foreach (T cachedItem in Cache.Values)
                    if (cachedItem.DomainKey == domainKey)
                        itemList.Add(cachedItem);
            }
            return itemList.ToArray();
        }

        public T[] Select(K[] keys, Guid domainKey)
        {
            List<T> itemList = new List<T>();
            T item;
            foreach (K key in keys)
            {
                // Missing keys are skipped, so the result can be shorter than keys and its
                // positions need not match them.
                item = Select(key, domainKey);
                if (item != null)
                    itemList.Add(item);
            }
            return itemList.ToArray();
        }

        public void Update(K key, Guid domainKey, T item, object lockHandle)
        {
            // Writes nothing back to the table; it only releases the monitor, so changes must
            // already be made on the object the cache holds.
            Unlock(key, domainKey, item, lockHandle);
        }

        public bool Delete(K key, Guid domainKey, T item)
        {
            lock (CacheLock)
                Cache.Remove(GetItemKey(key, domainKey));
            return true;
        }

        public bool Delete(K key, Guid domainKey, T item, object lockHandle)
        {
            bool result = Delete(key, domainKey, item);
            Monitor.Exit(lockHandle);
            return result;
        }

        public void Unlock(K key, Guid domainKey, T item, object lockHandle)
        {
            Monitor.Exit(lockHandle);
        }
    }
}
