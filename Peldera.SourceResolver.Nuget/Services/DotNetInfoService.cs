/*
 * Reads .NET SDK details by running `dotnet --info` through the injected command executor and
 * pulling labelled values out of its text output with regular expressions. The version method
 * returns the text after the first "Version:" label. The packs method takes the "Base Path:" value
 * and points two directories up, at a "packs" folder. Each call runs the command again; nothing is
 * cached between calls.
 */
using System.IO.Abstractions;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Nuget.Services;

public sealed class DotNetInfoService : IDotNetInfoService
{
    private const string VersionGroupKey = "version";
    private const string PathGroupKey = "path";
    
    /// <summary>
    /// `.` does not match a newline, so the group captures to the end of its line, and any carriage
    /// return before the newline stays in the capture; that is why callers trim '\r' and '\n'. Only
    /// the first match is used.
    /// </summary>
    private const string StringRegexDotNetVersionExtractor = @"Version:\s+(?<version>.+)";
    private const string StringRegexDotNetPathExtractor = @"Base Path:\s+(?<path>.+)";

    private readonly Regex _regexDotNetVersionExtractor;
    private readonly Regex _regexDotNetPathExtractor;
    private readonly INugetCommandExecutor _nugetCommandExecutor;
    private readonly IFileSystem _fileSystem;

    public DotNetInfoService(INugetCommandExecutor nugetNugetCommandExecutor, IFileSystem fileSystem)
    {
        _regexDotNetVersionExtractor = new Regex(StringRegexDotNetVersionExtractor, RegexOptions.Compiled);
        _regexDotNetPathExtractor = new Regex(StringRegexDotNetPathExtractor, RegexOptions.Compiled);
        _nugetCommandExecutor = nugetNugetCommandExecutor;
        _fileSystem = fileSystem;
    }
    
    public async Task<string> GetDotNetVersion(ExecutionEnvironment executionEnvironment)
    {
        var result = await _nugetCommandExecutor.GetDotNetInfo(executionEnvironment);
        return ExtractGroupFromRegexMatch(_regexDotNetVersionExtractor, result.Output, VersionGroupKey).TrimEnd('\r', '\n');
    }

    public async Task<string> GetDotNetPacksFolder(ExecutionEnvironment executionEnvironment)
    {
        var result = await _nugetCommandExecutor.GetDotNetInfo(executionEnvironment);
        var basePath = ExtractGroupFromRegexMatch(_regexDotNetPathExtractor, result.Output, PathGroupKey).TrimEnd('\r', '\n');
        // Example: base path "/usr/share/dotnet/sdk/8.0.100" gives
        // "/usr/share/dotnet/sdk/8.0.100/../../packs"; the ".." segments are kept, not collapsed.
        return _fileSystem.Path.Combine(basePath, "..", "..", "packs");
    }
    
    private static string ExtractGroupFromRegexMatch(Regex regex, string input, string group)
    {
        // No match yields an empty string rather than null, so the trimming and path combining
        // above never see null.
        var match = regex.Match(input);

        return !match.Success ? string.Empty : match.Groups[group].Value;
    }
}
