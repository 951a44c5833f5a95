/*
 * LINQ-style sequence helpers: null and emptiness checks, async iteration, first-or-throw,
 * case-insensitive containment, fixed-size batching and a predicate-based join. Several of them
 * enumerate their input more than once, so lazy sequences are evaluated again on each pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Peldera.Infra
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> value)
        {
            return value ?? new List<T>();
        }
        
        /// <summary>
        /// Items are processed one at a time, each awaited before the next starts.
        /// </summary>
        public static async Task ForEachAsync<T>(this IEnumerable<T> value, Func<T, Task> actionAsync)
        {
            foreach (var item in value)
            {
                await actionAsync(item);
            }
        }

        /// <summary>
        /// Enumerates twice, once for Any and once for First; the caller builds the exception even
        /// when it is not thrown.
        /// </summary>
        public static T FirstOrThrow<T>(this IEnumerable<T> value, Exception exception)
        {
            return value.Any() ? value.First() : throw exception;
        }
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> value) => value is null || value.Any() == false;
        public static bool None<T>(this IEnumerable<T> value) => value.Any() == false;
        
        public static T[] ToSingleItemArray<T>(this T value) => new[] {value};

        /// <summary>
        /// Compares with EqualsIgnoreCase and stops at the first match.
        /// </summary>
        public static bool ContainsIgnoreCase(this IEnumerable<string> collection, string value) => collection.Any(item => item.EqualsIgnoreCase(value));

        /// <summary>
        /// Example: 7 items with bulkSize 3 give two full bulks, items 0-2 and 3-5, then a
        /// remainder bulk holding item 6. Each bulk is a lazy Skip/Take over the source, so it
        /// reads the source again when enumerated.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> SplitToBulks<T>(this IEnumerable<T> collection, int bulkSize)
        {
            var list = new List<IEnumerable<T>>();
            var iterationNumber = collection.Count() / bulkSize;
            for (var i = 0; i < iterationNumber; i++)
            {
                list.Add(collection.Skip(i * bulkSize).Take(bulkSize));
            }

            var reminder = collection.Count() % bulkSize;
            if (reminder > 0)
            {
                list.Add(collection.Skip(iterationNumber * bulkSize).Take(reminder));
            }

            return list;
        }

        /// <summary>
        /// Nested-loop join that tests every right item against every left item; results keep left
        /// order and then right order, and a left item with no match adds nothing.
        /// </summary>
        public static IEnumerable<TOut> JoinBy<TOut, TLeft, TRight>(this IEnumerable<TLeft> leftCollection,
            IEnumerable<TRight> rightCollection, Func<TLeft, TRight, bool> predicate,
            Func<TLeft, TRight, TOut> output)
        {
            var items = new List<TOut>();
            foreach (var left in leftCollection)
            {
                items.AddRange(rightCollection.Where(right => predicate(left, right)).Select(right => output(left, right)));
            }

            return items;
        }
    }
}
