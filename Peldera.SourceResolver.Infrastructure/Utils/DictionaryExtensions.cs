/*
 * Merges one dictionary into another, with later values winning.
 */
using System.Collections.Generic;
using Peldera.Infra;
using MoreLinq.Extensions;

namespace Peldera.SourceResolver.Infrastructure.Utils;

public static class DictionaryExtensions
{
    /// <summary>
    /// Copies every entry of second into source, overwriting existing keys, and returns source
    /// itself, so the caller's dictionary changes in place. Example: {A:1, B:2} with {B:3, C:4}
    /// gives {A:1, B:3, C:4}. A null source yields a new copy of second, or a new empty dictionary
    /// if second is null too.
    /// </summary>
    public static IDictionary<TKey, TValue> OverrideWithValuesFrom<TKey, TValue>(this IDictionary<TKey, TValue> source,
        IDictionary<TKey, TValue> second)
    {
        if (source == null)
        {
            return second != null
                ? new Dictionary<TKey, TValue>(second)
                : new Dictionary<TKey, TValue>();
        }

        // An empty second leaves source unchanged and returns it as is.
        if (second.IsNullOrEmpty())
        {
            return source;
        }

        second.ForEach(variable => source[variable.Key] = variable.Value);
        return source;
    }
}
