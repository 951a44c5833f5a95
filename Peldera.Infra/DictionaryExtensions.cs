/*
 * Formats a dictionary as one key:value line per entry and copies the entries of one dictionary
 * into another.
 */
using System.Collections.Generic;
using System.Text;

namespace Peldera.Infra
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Every entry ends with a newline, the last one included; an empty dictionary gives an
        /// empty string.
        /// </summary>
        public static string ToKeyValuePairsString<TKey, TValue>(this IDictionary<TKey, TValue> dictionary)
        {
            Ensure.NotNull(nameof(dictionary), dictionary);
            var builder = new StringBuilder();
            foreach (var kvp in dictionary)
            {
                builder.Append($"{kvp.Key}:{kvp.Value}\n");
            }
            return builder.ToString();
        }

        public static void AddRange<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, IDictionary<TKey, TValue> range)
        {
            // Uses Add, so a key that is already present throws ArgumentException, and the entries
            // copied before it stay.
            foreach (var kvp in range)
            {
                dictionary.Add(kvp.Key, kvp.Value);
            }
        }
    }
}
