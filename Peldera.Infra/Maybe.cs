/*
 * Optional value: Maybe<T>.None or Maybe<T>.Set(value), with the mapping and unwrapping helpers
 * callers use. Written for this build; the first commit used it without holding it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Peldera.Infra
{
    /// <summary>
    /// default(Maybe&lt;T&gt;) is None, since HasValue starts false and only the private
    /// constructor sets it.
    /// </summary>
    public readonly struct Maybe<T>
    {
        private readonly T _value;

        private Maybe(T value)
        {
            _value = value;
            HasValue = true;
        }

        public static Maybe<T> None => default;

        /// <summary>
        /// Set(null) still counts as having a value; only ToMaybe maps null to None.
        /// </summary>
        public static Maybe<T> Set(T value) => new Maybe<T>(value);

        public bool HasValue { get; }

        public T Value => HasValue ? _value : throw new InvalidOperationException($"Maybe<{typeof(T).Name}> has no value");

        /// <summary>
        /// A map that returns null yields a set Maybe holding null, not None; map runs only when a
        /// value is present.
        /// </summary>
        public Maybe<TResult> Map<TResult>(Func<T, TResult> map) =>
            HasValue ? Maybe<TResult>.Set(map(_value)) : Maybe<TResult>.None;

        public async Task<Maybe<TResult>> MapAsync<TResult>(Func<T, Task<TResult>> mapAsync) =>
            HasValue ? Maybe<TResult>.Set(await mapAsync(_value)) : Maybe<TResult>.None;

        public TResult Case<TResult>(Func<T, TResult> some, Func<TResult> none) =>
            HasValue ? some(_value) : none();

        public T ValueOrDefault(T defaultValue) => HasValue ? _value : defaultValue;

        /// <summary>
        /// The caller builds the exception even when a value is present, but it is thrown only when
        /// empty.
        /// </summary>
        public T ValueOrThrow(Exception exception) => HasValue ? _value : throw exception;
    }

    public static class MaybeExtensions
    {
        /// <summary>
        /// Value types are always set, e.g. 0.ToMaybe() is Set(0).
        /// </summary>
        public static Maybe<T> ToMaybe<T>(this T value) => value is null ? Maybe<T>.None : Maybe<T>.Set(value);

        /// <summary>
        /// Stops at the first element without enumerating further; an empty sequence gives None.
        /// </summary>
        public static Maybe<T> FirstOrNone<T>(this IEnumerable<T> values)
        {
            foreach (var value in values)
            {
                return Maybe<T>.Set(value);
            }
            return Maybe<T>.None;
        }
    }
}
