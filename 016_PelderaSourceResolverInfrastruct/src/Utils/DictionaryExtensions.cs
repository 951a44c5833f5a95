/*
 * Merges one dictionary into another, and entries from the second replace those of the first on
 * equal keys.
 */
using System.Collections.Generic;
using Peldera.Infra;
using MoreLinq;

namespace Peldera.SourceResolver.Infrastructure.Utils;

public static class DictionaryExtensions
{
    public static IDictionary<TKey, TValue> OverrideWithValuesFrom<TKey, TValue>(this IDictionary<TKey, TValue> source,
        IDictionary<TKey, TValue> second)
    {
        // A null source yields a new copy of second, or an empty dictionary when both are null, so
        // the result is never null.
        if (source == null)
        {
            return second != null
                ? new Dictionary<TKey, TValue>(second)
                : new Dictionary<TKey, TValue>();
        }

        if (second.IsNullOrEmpty())
        {
            return source;
        }

        // This writes into source itself and returns it, so the caller's dictionary is changed.
        second.ForEach(variable => source[variable.Key] = variable.Value);
        return source;
    }
}
