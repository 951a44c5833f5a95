/*
 * Picks the .NET execution environment for a project by reading its text and extracting the first
 * <TargetFramework> value with a case-insensitive regex. Only net8.0 maps to the .NET 8
 * environment. Every other value, a missing element or a read failure falls back to .NET 9.
 */
using System.IO.Abstractions;
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using static Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.ExecutionEnvironment;

namespace Peldera.SourceResolver.Nuget.DotnetFramework;

public class DotnetFrameworkProvider : IDotnetFrameworkProvider
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    /// <summary>
    /// The lazy .*? stops at the first closing tag. A plural &lt;TargetFrameworks&gt; element does
    /// not match, and with no Singleline option a value broken across lines does not match either.
    /// </summary>
    private readonly Regex _frameworkRegex = new("<targetframework>(?<version>.*?)<\\/targetframework>", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public DotnetFrameworkProvider(IFileSystem fileSystem, IExtendedLogger logger)
    {
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public async Task<ExecutionEnvironment> GetDotnetEnvironment(string baseDirectory, string relativePath)
    {
        try
        {
            var fileContent = await _fileSystem.File.ReadAllTextAsync(_fileSystem.Path.Combine(baseDirectory, relativePath));
            // With no match, the version group's Value is an empty string, which ParseVersion
            // sends to the default case.
            return ParseVersion(_frameworkRegex.Match(fileContent).Groups["version"].Value);
        }
        catch (Exception e)
        {
            _logger.Error("Could not evaluate dotnet environment for file: " + relativePath, e);
            return NugetDotnet9;
        }
    }

    /// <summary>
    /// The comparison is exact and case-sensitive, so "NET8.0" or "net8.0-windows" also end up as
    /// .NET 9.
    /// </summary>
    private static ExecutionEnvironment ParseVersion(string framework)
        => framework switch
        {
            "net8.0" => NugetDotnet8,
            "net9.0" => NugetDotnet9,
            _ => NugetDotnet9
        };
}
