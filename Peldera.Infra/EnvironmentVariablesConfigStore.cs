/*
 * Read-only Config.Net store backed by process environment variables. Each key is tried as given
 * and then in an upper-case, underscore-separated form, so Db.Host also matches DB_HOST. For each
 * form, Config.Net's flat-array helpers are asked first, so array lengths and elements resolve
 * before a plain lookup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Config.Net;
using Config.Net.Core;

namespace Peldera.Infra
{
    [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
    
    public sealed class EnvironmentVariablesConfigStore : IConfigStore, IDisposable
    {
        public void Dispose()
        {
        }

        public bool CanRead => true;

        public bool CanWrite => false;

        public string Name => "System Environment Variables";

        /// <summary>
        /// Returns the first hit over the variants in order; null means no variant matched, which
        /// the configuration loader treats as the key not being provided.
        /// </summary>
        public string Read(string key)
        {
            if (key is null)
            {
                return null;
            }

            foreach (var variant in GetAllKeyVariants(key))
            {
                if (FlatArrays.IsArrayLength(variant, Environment.GetEnvironmentVariable, out var length))
                    return length.ToString();
                if (FlatArrays.IsArrayElement(variant, Environment.GetEnvironmentVariable, out var value))
                    return value;

                var stringValue = Environment.GetEnvironmentVariable(variant);
                if (stringValue != null)
                    return stringValue;
            }

            return null;
        }

        /// <summary>
        /// Always throws, matching CanWrite being false.
        /// </summary>
        public void Write(string key, string value)
        {
            throw new NotImplementedException("EnvironmentVariablesConfigStore is unable to write configuration");
        }

        /// <summary>
        /// 'Parent.Child' yields 'Parent.Child' and then 'PARENT_CHILD'; ToUpper uses the current
        /// culture.
        /// </summary>
        private static IReadOnlyCollection<string> GetAllKeyVariants(string key) => new List<string> {key, key.Replace(".", "_").ToUpper()};
    }
}
