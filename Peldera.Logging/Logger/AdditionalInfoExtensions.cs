/*
 * Reduces an arbitrary extra-data object to a small dictionary of simple values for structured
 * logging. Key/value sequences are read as given and other objects through their public
 * properties, and only the first 20 usable entries are kept; any failure while reading becomes a
 * single error entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.Infra;

namespace Peldera.Logging.Logger
{
    internal static class AdditionalInfoExtensions
    {
        private static readonly Type[] AllowedTypes = new Type[]
        {
            typeof(string),
            typeof(TimeSpan),
            typeof(DateTime),
            typeof(Guid)
        };

        private const int MaxProperties = 20;

        internal static object NormalizeAdditionalInfo(this object additionalInfo)
        {
            // Scalars have no named fields, so they log as an empty object.
            if (additionalInfo == null || additionalInfo is string || additionalInfo.GetType().IsPrimitive)
                return new object();

            try
            {
                // Entries need a non-empty key and a non-null value that is a primitive, string,
                // TimeSpan, DateTime or Guid; for example, new { Id = 5, Tags = list } keeps only
                // Id.
                return (additionalInfo as IEnumerable<KeyValuePair<string, object>>
                        ?? additionalInfo.GetType()
                            .GetProperties()
                            .Select(ae => new KeyValuePair<string, object>(ae.Name, ae.GetValue(additionalInfo))))
                    .Where(ae => !ae.Key.IsNullOrEmpty())
                    .Where(ae => ae.Value != null && IsAllowedType(ae.Value.GetType()))
                    .Take(MaxProperties)
                    .ToDictionary(ae => ae.Key, ae => ae.Value);
            }
            catch (Exception exception)
            {
                // Also reached when a key/value sequence repeats a key, because building the
                // dictionary then fails.
                return new Dictionary<string, object>
                {
                    {"AdditionalInfoError", exception.ToString()}
                };
            }
        }

        private static bool IsAllowedType(Type type)
        {
            return type.IsPrimitive || AllowedTypes.Contains(type);
        }

    }
}
