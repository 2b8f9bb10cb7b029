using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EldeTia.Templates.Model
{
    /// <summary>
    /// Represents an XML substitution result.
    /// </summary>
    public class XmlSubstitutionResult
    {
        /// <summary>
        /// Three maps share one hash key: the lookup used, the key column values and the criteria
        /// column values. Keys and criteria are lists of pairs, so insertion order and repeated
        /// column names are kept.
        /// </summary>
        private readonly Dictionary<string, Model.Lookup> _lookupDictionary = new Dictionary<string, Model.Lookup>();
        private readonly Dictionary<string, List<KeyValuePair<string, object?>>> _hashDictionaryKeys = new Dictionary<string, List<KeyValuePair<string, object?>>>();
        private readonly Dictionary<string, List<KeyValuePair<string, object?>>> _hashDictionaryCriterias = new Dictionary<string, List<KeyValuePair<string, object?>>>();
        /// <summary>
        /// Gets if the specific hash dictionary contains the key.
        /// </summary>
        public bool ContainsKey(string hashKey)
        {
            // Checks the keys map only. A hash key that has criteria but no keys returns false.
            return _hashDictionaryKeys.ContainsKey(hashKey);
        }
        /// <summary>
        /// Gets the lookup reference keys.
        /// The lookup key is the lookup used e.g Language, Gender, Encounter.
        /// </summary>
        /// <value>
        /// The lookup reference keys.
        /// </value>
        public List<string> GetLookupReferenceKeys()
        {
            return _lookupDictionary.Keys.ToList();
        }
        /// <summary>
        /// Gets the lookup for hash key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        public Lookup? GetLookupForHashKey(string key)
        {
            Model.Lookup? lookup;
            if (_lookupDictionary.TryGetValue(key, out lookup))
            {
                return lookup;
            }
            return null;
        }
        /// <summary>
        /// Gets the specific hash key dictionary for the given key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        public List<KeyValuePair<string, object?>>? GetKeys(string key)
        {
            List<KeyValuePair<string, object?>>? keys;
            // Returns the stored list itself, so changes made by a caller show up here. An unknown
            // hash key gives null, not an empty list.
            if (_hashDictionaryKeys.TryGetValue(key, out keys))
            {
                return keys;
            }
            return null;
        }

        /// <summary>
        /// Adds the hash reference key.
        /// </summary>
        /// <param name="hashKey">The hash key.</param>
        /// <param name="lookup">The system key.</param>
        public void AddLookupReference(string hashKey, Lookup lookup)
        {
            // The first lookup registered for a hash key wins, and later calls with the same key
            // are ignored.
            if (!_lookupDictionary.ContainsKey(hashKey))
            {
                _lookupDictionary.Add(hashKey, lookup);
            }
        }
        /// <summary>
        /// The specific Hash "Dictionary" of keys.
        /// </summary>
        /// <param name="hashKey">The hash key.</param>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        public void AddKey(string hashKey, string key, object? value)
        {
            List<KeyValuePair<string, object?>>? keys;
            if (_hashDictionaryKeys.TryGetValue(hashKey, out keys))
            {
                keys.Add(new KeyValuePair<string, object?>(key, value));
                return;
            }
            // The first value for a new hash key creates its list. Later values are appended,
            // duplicates included.
            _hashDictionaryKeys.Add(hashKey, [new KeyValuePair<string, object?>(key, value)]);
        }
        /// <summary>
        /// Specific Hash "Dictionary" of criteria columns
        /// </summary>
        /// <param name="hashKey">The hash key.</param>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        public void AddCriteria(string hashKey, string key, object? value)
        {
            List<KeyValuePair<string, object?>>? criterias;
            if (_hashDictionaryCriterias.TryGetValue(hashKey, out criterias))
            {
                criterias.Add(new KeyValuePair<string, object?>(key, value));
                return;
            }
            _hashDictionaryCriterias.Add(hashKey, [new KeyValuePair<string, object?>(key, value)]);
        }
        /// <summary>
        /// Gets the hash "dictionary" of criteria columns.
        /// </summary>
        /// <param name="hashKey">The hash key.</param>
        /// <returns></returns>
        public List<KeyValuePair<string, object?>>? GetCriterias(string hashKey)
        {
            List<KeyValuePair<string, object?>>? criterias;
            if (_hashDictionaryCriterias.TryGetValue(hashKey, out criterias))
            {
                return criterias;
            }
            return null;
        }
        /// <summary>
        /// Gets all the hash keys for this table
        /// </summary>
        /// <returns></returns>
        public List<string> GetHashKeyList()
        {
            // Comes from the criteria map only. Hash keys that have key values but no criteria are
            // left out.
            return _hashDictionaryCriterias.Keys.ToList();
        }

        /// <summary>
        /// Gets the criteras as a string, i.e for a given message, tell me the criteria that was used for the lookup.
        /// </summary>
        /// <param name="hashKey">The hash key.</param>
        /// <returns></returns>
        public string GetCriteriasString(string hashKey)
        {
            List<KeyValuePair<string, object?>>? criterias;
            if (_hashDictionaryCriterias.TryGetValue(hashKey, out criterias))
            {
                // Example: criteria ("Code", "M") and ("Region", null) give "Code='M',
                // Region=NULL". Non-null values are appended as their string form between single
                // quotes.
                StringBuilder sb = new StringBuilder();

                bool first = true;
                foreach (var kvp in criterias)
                {

                    if (!first)
                    {
                        sb.Append(", ");
                    }
                    sb.Append(kvp.Key);
                    sb.Append('=');
                    if (kvp.Value == null)
                    {
                        sb.Append("NULL");
                    }
                    else
                    {
                        sb.Append('\'');
                        sb.Append(kvp.Value);
                        sb.Append('\'');
                    }
                    first = false;
                }

                return sb.ToString();
            }
            else
            {
                // An unknown hash key gives an empty string rather than null.
                return string.Empty;
            }
        }
    }
}
