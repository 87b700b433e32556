/*
 * Extension helpers over dictionaries: reverse lookup by value, an order-independent XOR hash of
 * all pairs for Dictionary and NetDictionary, value-or-default lookups, and reading the first
 * enumerated value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Thea2.Common;

namespace PrinoVio
{
    public static class DictionaryUtils
    {
        /// <summary>
        /// Linear scan that calls Equals on each stored value and returns the first match in
        /// enumeration order. A null dictionary or no match gives a default pair with default key
        /// and value.
        /// </summary>
        public static KeyValuePair<T, K> FindInDictionary<T, K>(this Dictionary<T, K> d, K value)
        {
            if (d != null)
            {
                foreach (var item in d)
                {
                    if (item.Value.Equals(value))
                    {
                        return item;
                    }
                }
            }
            return new KeyValuePair<T, K>();
        }

        /// <summary>
        /// XOR of every key hash and value hash, so enumeration order does not matter. A pair whose
        /// key and value hash equally contributes 0, and a null dictionary also gives 0.
        /// </summary>
        public static int GetDictionaryMHHash<T, K>(Dictionary<T, K> d)
        {
            if (d == null)
                return 0;

            int res = 0;
            foreach (KeyValuePair<T, K> pair in d)
            {
                res ^= pair.Key.GetHashCode();
                res ^= pair.Value.GetHashCode();
            }

            return res;
        }

        /// <summary>
        /// Same XOR over pairs as the Dictionary overload.
        /// </summary>
        public static int GetDictionaryMHHash<T, K>(NetDictionary<T, K> d)
        {
            if (d == null)
                return 0;

            int res = 0;
            foreach (KeyValuePair<T, K> pair in d)
            {
                res ^= pair.Key.GetHashCode();
                res ^= pair.Value.GetHashCode();
            }

            return res;
        }

        public static K MHGetValueOrDefault<T, K>(this IDictionary<T, K> dictionary, T key, K defaultValue)
        {
            K value;

            return dictionary.TryGetValue(key, out value) ? value : defaultValue;
        }

        /// <summary>
        /// The provider is called only on a miss, so a costly default is built only when needed.
        /// </summary>
        public static K MHGetValueOrDefault<T, K>(this IDictionary<T, K> dictionary, T key, Func<K> defaultValueProvider)
        {
            K value;
            return dictionary.TryGetValue(key, out value) ? value : defaultValueProvider();
        }

        public static K GetFirstElement<T, K>(this IDictionary<T, K> dictionary)
        {
            var eDictionary = dictionary.GetEnumerator();
            eDictionary.MoveNext();
            if (eDictionary == null)
                return default(K);
            return eDictionary.Current.Value;
        }
    }
}
