/*
 * Runs sbt commands through a shared command executor and turns failures into typed exceptions.
 * IsInstalled reports only whether the version command succeeds in the given folder.
 * ExecuteCommand treats a nonzero exit code, or any "module not found" text in the output, as a
 * failure. On failure the output is tested against the connection error patterns in order. The
 * first pattern that matches gives a PrivateArtifactoryInaccessibleException listing what could
 * not be downloaded; if none matches, the result is an InstallDependenciesFailureException.
 */
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Infra;

namespace Peldera.SourceResolver.Sbt.Services;

public sealed class SbtCommandExecutor : ISbtCommandExecutor
{
    private const string SbtVersionCommand = "sbt --script-version";

    // https://regex101.com/r/KWLPnz/1
    private const string ModuleNotFoundRegex = @"module\s*not\s*found:\s*(?<dep>[^\n]*)";

    // https://regex101.com/r/rWOIx0/1
	private const string PrivateArtifactoryWindowsTimeoutErrorRegex =
		@"Connection timed out: connect\)\)? while downloading \s*([^\n\r]*)";

    // https://regex101.com/r/LrQuIU/1
    private const string PrivateArtifactoryLinuxTimeoutErrorRegex =
        @"Connection\stimed\sout\)\)?\swhile\sdownloading\s*([^\[]*)";

    // https://regex101.com/r/5Ba6qg/1
    private const string PrivateArtifactoryConnectionRefusedErrorRegex =
        @"Connection\srefused\)\)?\swhile\sdownloading\s*([^\[]*)";

    // https://regex101.com/r/TpspZr/1
    private const string PrivateArtifactoryUsingIvy =
        @"(""Private\sRepository"".*)";

    private readonly ICommandExecutor _commandExecutor;

    /// <summary>
    /// Order matters here because TryMatchRegex stops at the first pattern that matches.
    /// </summary>
    private readonly string[] _regexPatterns =
    {
        PrivateArtifactoryWindowsTimeoutErrorRegex,
        PrivateArtifactoryLinuxTimeoutErrorRegex,
        PrivateArtifactoryConnectionRefusedErrorRegex,
        PrivateArtifactoryUsingIvy,
    };

    public SbtCommandExecutor(ICommandExecutor commandExecutor)
    {
        _commandExecutor = commandExecutor;
    }

    public async Task<bool> IsInstalled(string projectDir)
    {
        return await _commandExecutor.IsCommandSuccessfullyExecuted(
            new CommandRequest(projectDir, SbtVersionCommand));
    }

    public async Task<string> ExecuteCommand(string dirPath, string sbtCommand, string additionalParameters)
    {
        // The parameters follow a single space, so empty parameters leave a trailing space.
        var command = $"{sbtCommand} {additionalParameters}";
        var processResults = await _commandExecutor.ExecuteCommand(new CommandRequest(dirPath, command));

        // The module-not-found check runs even on exit code 0, so unresolved modules still count
        // as a failure.
        if (processResults.ExitCode != 0 || HasUnresolvedDependencies(processResults.Output))
        {
            throw ParseInstallDependenciesError(processResults, dirPath, sbtCommand);
        }

        return processResults.Output;
    }

    private bool HasUnresolvedDependencies(string output)
    {
        var match = Regex.Match(output, ModuleNotFoundRegex, RegexOptions.IgnoreCase | RegexOptions.Multiline);
        return match.Success;
    }

    private Exception ParseInstallDependenciesError(CommandResult processOutput, string dirPath, string command)
    {
        var syncGradleErrorMessage = $"Failed to compile sbt at {dirPath}";
        var match = TryMatchRegex(processOutput.Output);
        if (!match.HasValue)
        {
            return new InstallDependenciesFailureException(syncGradleErrorMessage, ResolvingModuleType.Sbt, command,
                processOutput.Error, processOutput.Output);
        }

        // Group 1 is each pattern's first capture. For "Connection refused)) while downloading
        // org/lib/1.0/lib.jar [", the line is "Can't access artifactory: org/lib/1.0/lib.jar.".
        var captures = match.Value.Groups[1].Captures.Select(x => $"Can't access artifactory: {x.Value.Trim()}.");

        return new PrivateArtifactoryInaccessibleException(
            $"{syncGradleErrorMessage} {Environment.NewLine} {string.Join(Environment.NewLine, captures)}",
            ResolvingModuleType.Sbt, command,
            processOutput.Error, processOutput.Output);
    }

    private Maybe<Match> TryMatchRegex(string text)
    {
        foreach (var pattern in _regexPatterns)
        {
            // Unlike the module-not-found check, these matches are case-sensitive and not
            // multiline.
            var match = Regex.Match(text, pattern);
            if (match.Success)
            {
                return Maybe<Match>.Set(match);
            }
        }

        return Maybe<Match>.None;
    }
}
