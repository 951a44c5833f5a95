/*
 * Resolves a pip requirements-style file by text parsing alone, without running pip: each line
 * that normalizes to exactly "name==version" becomes a flat dependency in the injected dependency
 * resolution service. ResolveDependencies times the work and delegates to Resolve, which first
 * resets and configures the service, then reads the file line by line. Each line loses spaces,
 * backslashes and bracketed extras, and is cut at '#', ';' and '--' before being split on "==".
 * Any exception marks the status Failed, but whatever was added before it is still returned from
 * EndDependencyResolution.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using System.IO.Abstractions;
using System.Text;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Pip.QuickResolution;

internal sealed class PipQuickRequirementsDependencyResolver : IDependencyResolver
{
    #region Constants Fields

    private const string CommentMarker = "#";
    private const string EndColon = ";";
    /// <summary>
    /// Cuts off pip options written after a requirement or on their own line, such as "--hash=...",
    /// since everything from the first "--" is dropped.
    /// </summary>
    private const string HashMarker = "--";

    /// <summary>
    /// Accepts only letters, digits, '.', '_' and '-', so a pinned version like "1.0+local" or
    /// "1.*" fails the check and is logged rather than added.
    /// </summary>
    private static readonly Regex ValidNameRegex = new("^[a-zA-Z0-9._-]+$", RegexOptions.Compiled);
    private static readonly Regex ValidVersionRegex = new("^[a-zA-Z0-9._-]+$", RegexOptions.Compiled);

    #endregion

    #region Instance Fields

    private readonly IFileSystem _fileSystem;

    private readonly IDependencyResolutionService _dependencyResolutionService;

    private readonly IExecutionTimeCollector _executionTimeCollector;

    private readonly IExtendedLogger _logger;

    #endregion

    #region Constructors

    public PipQuickRequirementsDependencyResolver(
        IFileSystem fileSystem,
        IDependencyResolutionService dependencyResolutionService,
        IExecutionTimeCollector executionTimeCollector,
        IExtendedLogger logger)
    {
        _fileSystem = fileSystem;
        _dependencyResolutionService = dependencyResolutionService;
        _executionTimeCollector = executionTimeCollector;
        _logger = logger;
    }

    #endregion

    #region Interface Implementations

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
        string baseDirectory,
        string relativeFilePath,
        ResolveOptions resolveOptions)
    {
        // Timing is recorded under the "DependencyResolver" flow with the "Pip" label, keyed by
        // the manifest's relative path.
        return _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
            async () => await Resolve(baseDirectory, relativeFilePath),
            "DependencyResolver",
            relativeFilePath,
            "Pip",
            false);
    }

    #endregion

    #region Instance Methods

    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(
        string baseDirectory,
        string relativeFilePath)
    {
        // Runs before the try so that dependencies and status left from an earlier file are
        // cleared; the status starts as Success and only the catch below changes it.
        SetupDependencyResolutionService(relativeFilePath);
        try
        {
            var filePath = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);
            await using var fileStream = _fileSystem.FileStream.New(filePath, FileMode.Open, FileAccess.Read);
            // The BOM-detection flag lets a byte order mark in the file override the UTF-8
            // default.
            using var reader = new StreamReader(fileStream, Encoding.UTF8, true);

            while (await reader.ReadLineAsync() is { } line)
            {
                // Worked example: "requests[security] == 2.31.0 ; python_version>'3' # pin"
                // becomes "requests[security]==2.31.0;python_version>'3'#pin", then
                // "requests==2.31.0;python_version>'3'#pin", then "requests==2.31.0", which splits
                // into ["requests", "2.31.0"].
                line = line.Replace(" ", "");
                // Drops line-continuation characters; the continued text arrives as its own line,
                // and a continuation holding only "--hash=..." ends up empty.
                line = line.Replace("\\", "");
                line = RemoveExtras(line);
                line = RStripByKey(line, CommentMarker);
                line = RStripByKey(line, EndColon);
                line = RStripByKey(line, HashMarker);
                // Lines without "==", such as "pkg>=1.0" or blank lines, give fewer than two
                // parts, and "a==1==2" gives three; all of these are skipped without a log entry.
                var parts = line.Split("==",
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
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
        catch (Exception e)
        {
            // Covers any failure, including a missing file, after which the partial results are
            // still returned below.
            _logger.Error("Error while resolving dependencies for file: " + relativeFilePath, e);
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
        }

        return _dependencyResolutionService.EndDependencyResolution().ToArray();
    }

    private static ResolvedDependencyV2 CreateDependency(string[] parts)
    {
        // Every entry gets a fresh Guid, is flagged Unknown and not Direct, and has no children,
        // so the result is a flat list.
        return new ResolvedDependencyV2(
            Guid.NewGuid(),
            parts[0],
            parts[1],
            Unknown: true,
            Direct: false,
            ResolvingModuleType.PackageManagerManifest,
            OverrideDependencyAsDirect: false,
            NotAffectedIsDirect: false,
            AdditionalData: null,
            ChildDependencies: null);
    }

    /// <summary>
    /// Truncates at the first occurrence of the key, so "pkg==1.0#a#b" becomes "pkg==1.0"; a line
    /// without the key is returned unchanged.
    /// </summary>
    private static string RStripByKey(string line, string key)
    {
        var keyIndex = line.IndexOf(key, StringComparison.InvariantCultureIgnoreCase);
        if (keyIndex >= 0)
        {
            line = line[..keyIndex].TrimEnd();
        }

        return line;
    }

    /// <summary>
    /// Only the first '[' and the first ']' are considered: "a[b]==1" gives start 1 and end 3+1=4,
    /// producing "a==1". With no ']' the end is 0, which fails the end-after-start check, so the
    /// line is left as is.
    /// </summary>
    private static string RemoveExtras(string line)
    {
        var startExtras = line.IndexOf("[", StringComparison.InvariantCultureIgnoreCase);
        var endExtras = line.IndexOf("]", StringComparison.InvariantCultureIgnoreCase) + "]".Length;
        if (startExtras != -1 && endExtras != -1 && endExtras > startExtras)
        {
            line = line[..startExtras] + line[endExtras..];
        }

        return line;
    }

    #endregion

    #region Class Methods

    private static bool NameOrVersionIsInvalid(string[] parts)
    {
        // The parts come from the "==" split: index 0 is the name and index 1 the version.
        return !IsValidName(parts[0]) || !IsValidVersion(parts[1]);
    }

    private static bool IsValidName(string name) => ValidNameRegex.IsMatch(name);

    private static bool IsValidVersion(string version) => ValidVersionRegex.IsMatch(version);

    #endregion

    #region Instance Methods

    private void SetupDependencyResolutionService(string relativeFilePath)
    {
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.PackageManagerManifest);
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
    }

    #endregion
}
