/*
 * Removes a key from a concurrent dictionary and discards the removed value; returns false if the
 * key was absent.
 */
using System.Collections.Concurrent;

namespace Peldera.Infra
{
    public static class ConcurrentDictionaryExtensions
    {
        public static bool TryRemove<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, TKey key)
        {
            Ensure.NotNull(nameof(dictionary), dictionary);
            return dictionary.TryRemove(key, out var _);
        }
    }
}
