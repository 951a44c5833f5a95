/*
 * Turns a tool's version output into a semantic-version string, returning an empty string and
 * logging whenever no version can be read.
 */
using Peldera.Logging.Abstractions.Interfaces;
using MongoDB.Driver.Core.Misc;
using System;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;

namespace Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

public static class ToolVersionParser
{
    /// <summary>
    /// Without a pattern the whole input is parsed; with one, the text of its named group "version"
    /// is trimmed and parsed instead.
    /// </summary>
    public static string ParseToolVersion(IExtendedLogger logger, string tool, string input,
        Regex? pattern = null)
    {
        var version = input;
        Match? m = null;
        if (pattern is not null)
        {
            m = pattern.Match(input);
            // A non-matching pattern ends here without any parse attempt.
            if (!m.Success)
            {
                logger.ParseVersionFailed(tool, null);
                return string.Empty;
            }
        }
        try
        {
            if (m is not null)
            {
                version = m.Groups["version"].Value.Trim();
            }
            return SemanticVersion.Parse(version).ToString();
        }
        catch (Exception ex)
        {
            logger.ParseVersionFailed(tool, ex);
            return string.Empty;
        }
    }
}
