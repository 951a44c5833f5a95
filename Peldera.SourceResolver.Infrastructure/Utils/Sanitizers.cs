/*
 * When sanitization is enabled on the scan arguments, removes any additional per-dependency
 * argument string that contains a character outside an allowed set. Each removal is logged at
 * debug level.
 */
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Infrastructure.Utils;

public static class Sanitizers
{
    public static IScanArguments SanitizeScanArguments(this IScanArguments scanArguments, IExtendedLogger logger)
    {
        // With sanitization off the arguments are returned untouched.
        if (!scanArguments.ParameterSanitization)
        {
            return scanArguments;
        }

        foreach ((DependencyType key, string value) in scanArguments.AdditionalScanArguments)
        {
            if (!SanitizeParameterRegex.IsMatch(value))
            {
                // The rejected entry is removed from the caller's own dictionary, so the returned
                // object is the same one, changed in place.
                scanArguments.AdditionalScanArguments.Remove(key);
                logger.Debug($"Invalid {key} optional arguments: {value}");
            }
        }

        return scanArguments;
    }

    /// <summary>
    /// Allows letters, digits, whitespace, _ - = + * . , : @ ' " / and backslash, with at least one
    /// character. Example: "--legacy-peer-deps" passes, while "a;b" or "$(x)" fails.
    /// </summary>
    private static readonly Regex SanitizeParameterRegex = new(@"^[0-9A-Za-z\s_\-=+*.,:\@\'\u0022\/\\]+$", RegexOptions.Compiled);
}
