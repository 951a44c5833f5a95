/*
 * Runs a chain of prerequisite commands in array order and reads the Gradle version from the first
 * step that passes. A failing step applies its optional fallback, and the loop moves on to the
 * next step. If the last step fails, PrerequisiteException is thrown. A passing step returns
 * either null for a nonzero exit code, or the version parsed from its output, which may be empty.
 */
using System.Text.RegularExpressions;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Gradle.GradleWrapperFallbacks;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Gradle.PreRequisiteChecker;

public sealed class GradlePreRequisiteChecker
{
    private readonly IPreRequisite[] _preRequisites;
    private readonly IExtendedLogger _logger;

    public GradlePreRequisiteChecker(IExtendedLogger logger, params IPreRequisite[] preRequisites)
    {
        _preRequisites = preRequisites;
        _logger = logger;
    }

    public async Task<string> Check()
    {
        for (var index = 0; index < _preRequisites.Length; index++)
        {
            var preRequisite = _preRequisites[index];
            var output = await preRequisite.ExecuteCommand(preRequisite.Command);

            // A failure on the last step has no later step to retry after a fallback, so it throws
            // instead of continuing.
            if (preRequisite.FailCondition(output) && index + 1 == _preRequisites.Length)
            {
                throw new PrerequisiteException("Could not install the required gradle wrapper version",
                    ResolvingModuleType.Gradle, preRequisite.Command, output.Error, output.Output);
            }

            if (preRequisite.FailCondition(output))
            {
                preRequisite.Fallback?.Apply();
                continue;
            }

            // Null here marks a command that was not judged failed but still exited nonzero. This
            // is distinct from the empty string returned when no version could be read.
            if (output.ExitCode != 0)
            {
                return null;
            }

            var wrapperVersion = CollectWrapperVersion(output.Output);
            if (wrapperVersion.IsNullOrEmpty())
            {
                _logger.Info("Unable to collect the wrapper version.");
            }

            return wrapperVersion;
        }

        // The loop always returns or throws on its last step, so control reaches this point only
        // when no prerequisites were passed in.
        _logger.Info("Unable to collect the wrapper version.");
        return string.Empty;
    }

    /// <summary>
    /// Captures the rest of a line starting with "Gradle ", with Environment.NewLine required on
    /// both sides. For example, "...{NewLine}Gradle 8.5{NewLine}..." yields "8.5". A version on the
    /// very first or last line of the output does not match.
    /// </summary>
    private static readonly Regex VersionMatcher
        = new($"{Environment.NewLine}Gradle (?<version>.*){Environment.NewLine}", RegexOptions.Compiled);


    private static string CollectWrapperVersion(string output)
    {
        var versionMatch = VersionMatcher.Match(output);

        if (!versionMatch.Success)
        {
            return string.Empty;
        }

        if (!versionMatch.Groups["version"].Success)
        {
            return string.Empty;
        }

        return versionMatch.Groups["version"].Value;
    }
}
