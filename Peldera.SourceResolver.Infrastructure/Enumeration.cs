/*
 * Gives a record type T a fixed set of named instances, found by reflection on T's own public
 * static fields of type T, with lookup by Key or by Value. Both lookup tables are built lazily on
 * first use and shared by every caller for T. A duplicate Key fails while the key table is built,
 * and a duplicate Value fails while the value table is built.
 */
using System.Reflection;

namespace Peldera.SourceResolver.Infrastructure;

public abstract record Enumeration<T>(string Key, string Value) : IComparable<T>
    where T: Enumeration<T>
{
    private static readonly Lazy<Dictionary<string, T>> AllItems = new(() => typeof(T)
        .GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
        .Where(x => x.FieldType == typeof(T))
        .Select(x => x.GetValue(null))
        .Cast<T>()
        .ToDictionary(x => x.Key, x => x));

    private static readonly Lazy<Dictionary<string, T>> AllItemsByName = new(() =>
    {
        // Built from the key table, so the first FromValue call also triggers the reflection scan.
        var valuesCount = AllItems.Value.Count;
        var allValuesByName = new Dictionary<string, T>(valuesCount);
        foreach ((_, T item) in AllItems.Value)
        {
            var added = allValuesByName.TryAdd(item.Value, item);
            if (!added)
            {
                throw new Exception("Value needs to be unique. '" + item.Value + "' already exists");
            }
        }

        return allValuesByName;
    });

    public override string ToString() => Value;

    public static IEnumerable<T> GetAll() => AllItems.Value.Values;

    public static T FromKey(string key)
    {
        if (AllItems.Value.TryGetValue(key, out var item))
        {
            return item;
        }

        throw new InvalidOperationException($"'{key}' is not a valid key in {typeof(T)}");
    }

    public static T FromValue(string value)
    {
        if (AllItemsByName.Value.TryGetValue(value, out var item))
        {
            return item;
        }

        throw new InvalidOperationException($"'{value}' is not a valid value in {typeof(T)}");
    }

    /// <summary>
    /// Orders instances by Key using ordinal comparison, so "B" sorts before "a".
    /// </summary>
    public int CompareTo(T? other) => string.Compare(Key, other!.Key, StringComparison.Ordinal);
}
