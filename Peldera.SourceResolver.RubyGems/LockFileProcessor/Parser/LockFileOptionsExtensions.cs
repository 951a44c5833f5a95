/*
 * Extension helpers for option dictionaries: one reads a value by trying several keys, and the
 * other returns a copy of a dictionary without one key while handing back that key's value.
 */
namespace Peldera.SourceResolver.RubyGems.LockFileProcessor.Parser;

public static class LockFileOptionsExtensions
{
    public static string GetKeyOrDefault(this IDictionary<string, IList<string>> options, params string[] key)
    {
        // Keys are tried in the order given. The first key that is present wins, even if its list
        // is empty, and then the result is null instead of falling through to a later key.
        var firstOrDefault = key
            .Where(options.ContainsKey)
            .Select(k => options[k])
            .FirstOrDefault();

        return firstOrDefault?.FirstOrDefault();
    }

    public static IDictionary<TKey, TValue> RemoveKey<TKey, TValue>(this IDictionary<TKey, TValue> options, TKey key,
        out TValue value)
    {
        if (!options.TryGetValue(key, out var existingValue))
        {
            existingValue = default(TValue);
        }

        value = existingValue;
        // The input dictionary is left unchanged. A missing key gives default(TValue) and a full
        // copy.
        return options.ShallowClone(key);
    }
        
    private static IDictionary<TKey, TValue> ShallowClone<TKey, TValue>(this IDictionary<TKey, TValue> dict,
        params TKey[] excludingKeys)
    {
        return dict.Where(p => !excludingKeys.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
    }
}
