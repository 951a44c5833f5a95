/*
 * Dictionary helpers for lock file options, where each key maps to a list of values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldera.SourceResolver.RubyGems.LockFileProcessor.Parser;

public static class LockFileOptionsExtensions
{
    /// <summary>
    /// Keys are tried in the order given, and the first one present wins; only the first value of
    /// its list is returned. For example, keys ("a", "b") with only "b" → ["x", "y"] present give
    /// "x". The result is null when no key is present or the matched list is empty.
    /// </summary>
    public static string? GetKeyOrDefault(
        this IDictionary<string, IList<string>> options,
        params string[] key) =>
        key.Where(options.ContainsKey)
            .Select(k => options[k])
            .FirstOrDefault()?
            .FirstOrDefault();

    public static IDictionary<TKey, TValue> RemoveKey<TKey, TValue>(
        this IDictionary<TKey, TValue> options, TKey key,
        out TValue value)
    {
        value = options.ContainsKey(key) ? options[key] : default;
        // Returns a new dictionary without the key. The caller's dictionary keeps the key.
        return options.ShallowClone(key);
    }

    private static IDictionary<TKey, TValue> ShallowClone<TKey, TValue>(
        this IDictionary<TKey, TValue> dict, params TKey[] excludingKeys) => dict
        .Where(k => !excludingKeys.Contains(k.Key))
        .ToDictionary(k => k.Key, k => k.Value);
}
