/*
 * Resolves pip dependencies by reading a requirements file line by line, without running pip, and
 * keeping only exact "==" pins. Each line is normalized: spaces and backslashes are removed, the
 * first bracketed extras are cut out, and the text is truncated at the first "#", ";" or "--". A
 * line that then splits into exactly a name and a version, both made only of letters, digits,
 * dots, underscores and hyphens, is added to the dependency resolution service. The service is
 * reset first, and its collected results are returned even after a read error, which marks the
 * resolution failed.
 */
using System.IO.Abstractions;
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Pip;

internal sealed class PipQuickRequirementsDependencyResolver : IDependencyResolver
{
    private const string CommentMarker = "#";
    private const string EndColon = ";";
    private const string HashMarker = "--";
    /// <summary>
    /// Names and versions share one character set, so versions such as "1.0+local" or "1.*" are
    /// rejected and logged.
    /// </summary>
    private static readonly Regex ValidNameRegex = new(@"^[a-zA-Z0-9._-]+$", RegexOptions.Compiled);
    private static readonly Regex ValidVersionRegex = new(@"^[a-zA-Z0-9._-]+$", RegexOptions.Compiled);

    private readonly IFileSystem _fileSystem;
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IExtendedLogger _logger;

    public PipQuickRequirementsDependencyResolver(IFileSystem fileSystem, IDependencyResolutionService dependencyResolutionService,
        IExecutionTimeCollector executionTimeCollector, IExtendedLogger logger)
    {
        _fileSystem = fileSystem;
        _dependencyResolutionService = dependencyResolutionService;
        _executionTimeCollector = executionTimeCollector;
        _logger = logger;
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath,
        ResolveOptions resolveOptions)
    {
        return _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
            () => Resolve(baseDirectory, relativeFilePath),
            "DependencyResolver",
            relativeFilePath,
            nameof(PackageManagersDomain.Models.Source.Pip));
    }

    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(string baseDirectory, string relativeFilePath)
    {
        // Runs before the try, so the service is already reset when the catch sets the Failed
        // status.
        SetupDependencyResolutionService(relativeFilePath);

        try
        {
            var filePath = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);
            var stream = _fileSystem.FileStream.New(filePath, FileMode.Open, FileAccess.Read);
            await using (stream)
            using (var reader = new StreamReader(stream))
            {
                while (await reader.ReadLineAsync() is { } line)
                {
                    // Example: "requests[security] == 2.31.0 ; python_version>'3' # web" becomes
                    // "requests[security]==2.31.0;python_version>'3'#web". After the steps below,
                    // it becomes "requests==2.31.0".
                    line = line.Replace(" ", "").Replace(@"\", "");
                    line = RemoveExtras(line);
                    line = RStripByKey(line, CommentMarker);
                    line = RStripByKey(line, EndColon);
                    // Drops pip options written on the same line, for example "pkg==1.0
                    // --hash=sha256:..." becomes "pkg==1.0".
                    line = RStripByKey(line, HashMarker);
                    var parts = line.Split("==", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    // Lines with ">=", "~=", no version at all, or more than one "==" do not give
                    // two parts and are skipped without a warning.
                    if (parts.Length == 2)
                    {
                        if (NameOrVersionIsInvalid(parts))
                        {
                            _logger.Warning("Could not resolve dependency due to invalid name or version: " + line);
                            continue;
                        }

                        _dependencyResolutionService.AddDependency(CreateDependency(parts));
                    }
                }
            }
        }
        catch (Exception e)
        {
            _logger.Error("Error while resolving dependencies for file: " + relativeFilePath, e);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
        }

        // Also reached after a caught exception, so dependencies parsed before the failure are
        // still returned.
        return _dependencyResolutionService.EndDependencyResolution().ToArray();
    }

    /// <summary>
    /// parts[0] becomes the name and parts[1] the version, with a new random Guid on each call.
    /// </summary>
    private static ResolvedDependencyV2 CreateDependency(string[] parts)
    {
        return new ResolvedDependencyV2(
            Guid.NewGuid(),
            parts[0],
            parts[1],
            true,
            false,
            ResolvingModuleType.PipSource);
    }

    /// <summary>
    /// Truncates at the first occurrence of key and trims trailing whitespace; a line without the
    /// key comes back unchanged.
    /// </summary>
    private static string RStripByKey(string line, string key)
    {
        var commentIdx = line.IndexOf(key, StringComparison.InvariantCultureIgnoreCase);
        if (commentIdx >= 0)
        {
            line = line[..commentIdx].TrimEnd();
        }

        return line;
    }

    private static string RemoveExtras(string line)
    {
        var extrasIdx = line.IndexOf("[", StringComparison.InvariantCultureIgnoreCase);
        // With no "]", IndexOf gives -1, so endIdx becomes 0; the endIdx > extrasIdx test below
        // then leaves the line unchanged.
        var endIdx = line.IndexOf("]", StringComparison.InvariantCultureIgnoreCase) + "]".Length;
        if (extrasIdx != -1 && endIdx != -1)
        {
            if (endIdx > extrasIdx)
            {
                // Only the first bracket pair is removed. For example, "pkg[a,b]==1" has "[" at 3
                // and endIdx 8, giving "pkg==1".
                line = string.Concat(line.AsSpan(0, extrasIdx), line.AsSpan(endIdx));
            }
        }

        return line;
    }

    private static bool NameOrVersionIsInvalid(string[] parts)
    {
        return !IsValidName(parts[0]) || !IsValidVersion(parts[1]);
    }

    private static bool IsValidName(string name)
    {
        return ValidNameRegex.IsMatch(name);
    }

    private static bool IsValidVersion(string version)
    {
        return ValidVersionRegex.IsMatch(version);
    }

    /// <summary>
    /// Resolution starts with Unknown status; only the catch in Resolve changes it to Failed.
    /// </summary>
    private void SetupDependencyResolutionService(string relativeFilePath)
    {
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.PipSource);
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Unknown);
    }
}
