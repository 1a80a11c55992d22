using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.WebSync.Server
{
    /// <summary>Bindings of a subscriber.</summary>
    [Serializable]
    public class Bindings : IEnumerable<Record>
    {
        #region Members

        // Maps Key to Record.
        private Dictionary<String, Record> Hash;

        #endregion Members


        #region Constructors

        /// <summary>Initializes a new instance of the <see cref="Bindings"/> class.</summary>
        public Bindings()
        {
            Hash = new Dictionary<String, Record>();
        }

        /// <summary>Initializes a new instance of the <see cref="Bindings"/> class.</summary>
        /// <param name="records">The records.</param>
        public Bindings(IEnumerable<Record> records)
        {
            Hash = new Dictionary<String, Record>();
            foreach (Record record in records)
            {
                // The indexer overwrites rather than throwing, so on duplicate keys the last
                // record wins. For example, two records keyed "a" give Count 1.
                Hash[record.Key] = record;
            }
        }

        #endregion Constructors


        #region Methods

        /// <summary>Clones this instance.</summary>
        /// <returns>Duplicate bindings.</returns>
        public Bindings Clone()
        {
            // Each record goes through Duplicate instead of being shared with the clone.
            Bindings bindings = new Bindings();
            foreach (Record record in Hash.Values)
            {
                bindings.Add(record.Duplicate());
            }
            return bindings;
        }

        #endregion Methods


        #region Properties

        /// <summary>Gets the count.</summary>
        public int Count { get { return Hash.Count; } }

        #endregion Properties


        #region Methods

        /// <summary>Gets the bound records.</summary>
        /// <returns>Bound records.</returns>
        public Dictionary<String, Record> GetBoundRecords()
        {
            // A new dictionary is built on every call. Private records are left out, and the rest
            // are passed through Duplicate.
            Dictionary<String, Record> boundRecords = new Dictionary<String, Record>();

            foreach (Record record in Hash.Values)
            {
                if (!record.Private)
                {
                    boundRecords[record.Key] = record.Duplicate();
                }
            }

            return boundRecords;
        }

        /// <summary>Adds the specified record to bindings.</summary>
        /// <param name="record">The record.</param>
        public void Add(Record record)
        {
            // Replaces any record already bound under the same key instead of throwing.
            Hash[record.Key] = record;
        }

        /// <summary>Removes the specified record from bindings.</summary>
        /// <param name="record">The record.</param>
        /// <returns>Whether successfully removed.</returns>
        public Boolean Remove(Record record)
        {
            return Remove(record.Key);
        }

        /// <summary>Removes the specified key from bindings.</summary>
        /// <param name="key">The key.</param>
        /// <returns>Whether successfully removed.</returns>
        public Boolean Remove(string key)
        {
            // Returns false when the key is not bound. A null key throws ArgumentNullException.
            return Hash.Remove(key);
        }

        /// <summary>Determines whether the bindings contains the key.</summary>
        /// <param name="key">The key.</param>
        /// <returns>Whether the record exsits.</returns>
        public Boolean ContainsKey(string key)
        {
            return Hash.ContainsKey(key);
        }

        /// <summary>Gets all keys.</summary>
        /// <returns>Array of bound keys.</returns>
        public string[] GetKeys()
        {
            // This is a snapshot array. Its order follows dictionary enumeration, which is not
            // guaranteed.
            return Hash.Keys.ToArray();
        }

        /// <summary>Gets all records.</summary>
        /// <returns>Array of records.</returns>
        public Record[] GetRecords()
        {
            return Hash.Values.ToArray();
        }

        /// <summary>Gets the record for the specified key.</summary>
        /// <param name="key">The key.</param>
        /// <returns>Record.</returns>
        public Record GetRecord(string key)
        {
            Record record;
            // On a miss, TryGetValue leaves record null, so an unknown key yields null rather than
            // an exception.
            Hash.TryGetValue(key, out record);
            return record;
        }

        /// <summary>
        /// Gets the value json for the specified key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>Record value json.</returns>
        public string GetValueJson(string key)
        {
            Record record = GetRecord(key);
            // Null is returned both for an unbound key and for a record whose ValueJson is null;
            // callers cannot tell these apart.
            if (record == null)
            {
                return null;
            }
            return record.ValueJson;
        }

        #endregion Methods


        #region Enumerating

        /// <summary>Returns an enumerator that iterates through the collection.</summary>
        /// <returns>An <see cref="IEnumerator{T}"/> that can be used to iterate through the collection.</returns>
        public IEnumerator<Record> GetEnumerator()
        {
            // Enumerates the live values, so adding or removing bindings during enumeration throws
            // InvalidOperationException.
            return Hash.Values.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return Hash.Values.GetEnumerator();
        }

        #endregion Enumerating


        #region Serializing

        /// <summary>Serializes this instance to json.</summary>
        /// <returns>
        /// Json string representation of instance.
        /// </returns>
        public String ToJson()
        {
            return ToJson(this);
        }

        /// <summary>Serializes the specified instance to json.</summary>
        /// <param name="bindings">The instance.</param>
        /// <returns>
        /// Json string representation of the instance.
        /// </returns>
        public static String ToJson(Bindings bindings)
        {
            return Serializer.SerializeBindings(bindings);
        }

        /// <summary>Deserializes json to an instance.</summary>
        /// <param name="bindingsJson">The json.</param>
        /// <returns>
        /// Instance from its json representation.
        /// </returns>
        public static Bindings FromJson(String bindingsJson)
        {
            return Serializer.DeserializeBindings(bindingsJson);
        }

        #endregion Serializing
    }
}
