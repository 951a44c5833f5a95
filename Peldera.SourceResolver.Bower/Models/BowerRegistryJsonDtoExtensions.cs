/*
 * Finds and removes settings whose value contains a "${" placeholder. The check covers six
 * top-level string fields plus the three fields of Scripts and the three of Storage.
 * HasUserDefineEnvVariables reports whether any of these twelve fields matches.
 * RemoveAllEnvVariables nulls each matching field in place and drops a nested object once all its
 * fields are empty. Registry and the list properties are never examined.
 */
#region

using System.Text.RegularExpressions;

#endregion

namespace Peldera.SourceResolver.Bower.Models
{
    public static class BowerRegistryJsonDtoExtensions
    {
        /// <summary>
        /// A match needs only the literal "${", because the trailing \}* also allows zero braces;
        /// so "${HOME", "${X}" and "a${b}c" all match, wherever they occur.
        /// </summary>
        private const string MachPattern = @"\$\{.*\}*";

        /// <summary>
        /// A null field is tested as an empty string, which never matches. The &amp;&amp; chain
        /// stops at the first field that matches, and the method then returns true.
        /// </summary>
        public static bool HasUserDefineEnvVariables(this BowerRegistryJsonDto registry)
        {
            var regex = new Regex(MachPattern);

            if (!regex.IsMatch(registry.Ca ?? string.Empty) &&
                !regex.IsMatch(registry.Cwd ?? string.Empty) &&
                !regex.IsMatch(registry.Directory ?? string.Empty) &&
                !regex.IsMatch(registry.Proxy ?? string.Empty) &&
                !regex.IsMatch(registry.ShorthandResolver ?? string.Empty) &&
                !regex.IsMatch(registry.HttpsProxy ?? string.Empty) &&
                !regex.IsMatch(registry.Scripts?.Postinstall ?? string.Empty) &&
                !regex.IsMatch(registry.Scripts?.Preinstall ?? string.Empty) &&
                !regex.IsMatch(registry.Scripts?.Preuninstall ?? string.Empty) &&
                !regex.IsMatch(registry.Storage?.Links ?? string.Empty) &&
                !regex.IsMatch(registry.Storage?.Packages ?? string.Empty) &&
                !regex.IsMatch(registry.Storage?.Registry ?? string.Empty))
                return false;
            return true;
        }

        public static void RemoveAllEnvVariables(this BowerRegistryJsonDto registry)
        {
            var regex = new Regex(MachPattern);

            // A matching value becomes null as a whole, with the placeholder not cut out, so
            // "${X}/certs" is cleared entirely.
            registry.Ca = regex.IsMatch(registry.Ca ?? string.Empty) ? null : registry.Ca;
            registry.Cwd = regex.IsMatch(registry.Cwd ?? string.Empty) ? null : registry.Cwd;
            registry.Directory = regex.IsMatch(registry.Directory ?? string.Empty) ? null : registry.Directory;
            registry.Proxy = regex.IsMatch(registry.Proxy ?? string.Empty) ? null : registry.Proxy;
            registry.ShorthandResolver = regex.IsMatch(registry.ShorthandResolver ?? string.Empty) ? null : registry.ShorthandResolver;
            registry.HttpsProxy = regex.IsMatch(registry.HttpsProxy ?? string.Empty) ? null : registry.HttpsProxy;

            if (registry.Scripts != null)
            {
                registry.Scripts!.Postinstall = regex.IsMatch(registry.Scripts?.Postinstall ?? string.Empty)
                    ? null
                    : registry.Scripts.Postinstall;
                registry.Scripts!.Preinstall = regex.IsMatch(registry.Scripts?.Preinstall ?? string.Empty)
                    ? null
                    : registry.Scripts.Preinstall;
                registry.Scripts!.Preuninstall = regex.IsMatch(registry.Scripts?.Preuninstall ?? string.Empty)
                    ? null
                    : registry.Scripts.Preuninstall;

                // Scripts is dropped when all three fields are null or empty. That includes empty
                // strings that were never matched, so an object holding only "" values is removed
                // too.
                if (string.IsNullOrEmpty(registry.Scripts.Postinstall) &&
                    string.IsNullOrEmpty(registry.Scripts.Preinstall) &&
                    string.IsNullOrEmpty(registry.Scripts.Preuninstall))
                    registry.Scripts = null;
            }

            if (registry.Storage != null)
            {
                registry.Storage!.Links = regex.IsMatch(registry.Storage?.Links ?? string.Empty)
                    ? null
                    : registry.Storage.Links;
                registry.Storage!.Packages = regex.IsMatch(registry.Storage?.Packages ?? string.Empty)
                    ? null
                    : registry.Storage.Packages;
                registry.Storage!.Registry = regex.IsMatch(registry.Storage?.Registry ?? string.Empty)
                    ? null
                    : registry.Storage.Registry;

                // Storage follows the same rule: it is set to null once Links, Packages and
                // Registry are all null or empty.
                if (string.IsNullOrEmpty(registry.Storage.Links) &&
                    string.IsNullOrEmpty(registry.Storage.Packages) &&
                    string.IsNullOrEmpty(registry.Storage.Registry))
                    registry.Storage = null;
            }
        }
    }
}
