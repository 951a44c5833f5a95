/*
 * Builds the Carthage dependency tree for one project. HierarchyBuilder parses the top Cartfile
 * text into packages and walks each one depth-first. For each package,
 * RecursiveBuildDependenciesTree makes a ResolvedDependencyV2, registers it and its parent link
 * with the resolution service, loads the package's own manifest from a local Carthage/Checkouts
 * copy or through the downloader, and recurses. _resolvedDeps shares one node per
 * repository-type-plus-URL key, and _packagesInProgress stops re-entry into a package still on the
 * current path. Failures are logged and mark the resolver status Failed instead of aborting.
 */
using System.Collections.Concurrent;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Carthage.DTO;
using Peldera.SourceResolver.Carthage.DTO.Enum;
using Peldera.SourceResolver.Carthage.DTO.VersionConstraint;
using Peldera.SourceResolver.Carthage.Extensions;
using Peldera.SourceResolver.Carthage.PackageDownloader.PackageServices;
using Peldera.SourceResolver.Carthage.Providers;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Carthage.Services;

public sealed class CarthageHierarchyBuilder : ICarthageHierarchyBuilder
{
    private static string CarthageCheckouts { get; } = Path.Combine("Carthage", "Checkouts");
    private static string Cartfile => "Cartfile";
    private static string CartfileResolved => "Cartfile.resolved";
    private static string CartfilePrivate => "Cartfile.private";

    private readonly ICarthagePackageDownloaderService _packageDownloader;
    private readonly ICarthageBinaryPackageService _carthageBinaryPackageService;
    private readonly ICarthageDisposableFolder _carthageDisposableFolder;
    /// <summary>
    /// Assigned on every HierarchyBuilder call; the private methods use it and assume it was set
    /// there first.
    /// </summary>
    private IDependencyResolutionService _dependencyResolutionService = null!;
    /// <summary>
    /// Lives as long as the instance, so packages resolved during an earlier HierarchyBuilder call
    /// are reused by later calls.
    /// </summary>
    private readonly IDictionary<string, ResolvedDependencyV2> _resolvedDeps;
    /// <summary>
    /// Holds the keys of the packages currently on the recursion path, so a cycle is detected by
    /// key rather than by node.
    /// </summary>
    private readonly HashSet<string> _packagesInProgress = new();
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    public CarthageHierarchyBuilder(
        ICarthagePackageDownloaderService packageDownloader,
        ICarthageBinaryPackageService carthageBinaryPackageService,
        ICarthageDisposableFolder carthageDisposableFolder,
        IExtendedLogger logger,
        IFileSystem fileSystem)
    {
        _packageDownloader = packageDownloader;
        _carthageBinaryPackageService = carthageBinaryPackageService;
        _carthageDisposableFolder = carthageDisposableFolder;
        _logger = logger;
        _fileSystem = fileSystem;
        _resolvedDeps = new ConcurrentDictionary<string, ResolvedDependencyV2>();
    }

    public async Task HierarchyBuilder(
        IDependencyResolutionService dependencyResolutionService, CarthageProjectFilesContent projectFilesContent)
    {
        _dependencyResolutionService = dependencyResolutionService;
        var projectPath = projectFilesContent.ProjectPath;
        var cartfileContent = projectFilesContent.CartfileContent;
        var isPrivate = projectFilesContent.IsPrivate;

        // A blank Cartfile does nothing. Otherwise the temporary folders are disposed only after
        // the whole tree has been walked.
        if (!string.IsNullOrWhiteSpace(cartfileContent))
        {
            await ProcessManifestFile(projectPath, cartfileContent, Cartfile, isPrivate);
            _carthageDisposableFolder.DisposeAll();
        }
    }

    private bool PackageAlreadyDownloaded(string projectPath, CarthagePackage package, out string downloadedPath)
    {
        downloadedPath = Path.Combine(projectPath, CarthageCheckouts, package.FolderPath());
        return _fileSystem.FileExists(downloadedPath);
    }

    private async Task<CarthageProjectFilesContent> GetTransitiveProjectFilesContent(string localPath)
    {
        var (cartfileContent, isPrivate) = await GetRelevantCartfileContent(localPath);
        return new CarthageProjectFilesContent(localPath, cartfileContent, isPrivate);
    }

    /// <summary>
    /// Files are tried in order: Cartfile.resolved, then Cartfile, then Cartfile.private. Only the
    /// last sets the private flag. A missing directory returns default, that is a null content and
    /// false.
    /// </summary>
    private async Task<(string, bool)> GetRelevantCartfileContent(string localPath)
    {
        if (!_fileSystem.DirectoryExists(localPath))
        {
            return default;
        }

        var fullCartfileResolvedPath = Path.Combine(localPath, CartfileResolved);
        var fullCartfilePath = Path.Combine(localPath, Cartfile);
        var fullCartfilePrivatePath = Path.Combine(localPath, CartfilePrivate);

        if (_fileSystem.FileExists(fullCartfileResolvedPath))
        {
            return await ReadFile(fullCartfileResolvedPath, false);
        }

        if (_fileSystem.FileExists(fullCartfilePath))
        {
            return await ReadFile(fullCartfilePath, false);
        }

        return _fileSystem.FileExists(fullCartfilePrivatePath)
            ? await ReadFile(fullCartfilePrivatePath, true)
            : (string.Empty, false);

        async Task<(string, bool)> ReadFile(string localFilePath, bool isPrivate)
        {
            // Only an IOException is caught; any other exception from the read reaches the caller.
            try
            {
                // Awaiting the read directly lets an IOException reach the handler below.
                return (await _fileSystem.ReadFileAsync(localFilePath), isPrivate);
            }
            catch (IOException exception)
            {
                // The local directory prefix is removed from the path so that the log shows a
                // relative file name.
                _logger.Info($"Could not read file {localFilePath.Replace(localPath, "")}",
                    GetNormalizedMessage(exception));
                return (string.Empty, false);
            }
        }
    }

    /// <summary>
    /// Yields at most one manifest. The content is always treated as a non-private Cartfile,
    /// whichever file it was read from and whatever its IsPrivate flag says; null or empty content
    /// yields none.
    /// </summary>
    private static IEnumerable<CarthageManifestFile> GetLocalFilesManifest(
        CarthageProjectFilesContent filesContent)
    {
        var entries = new Dictionary<string, string>();

        if (!string.IsNullOrEmpty(filesContent.CartfileContent))
        {
            entries[Cartfile] = filesContent.CartfileContent;
        }

        return entries.Select(entry => entry.Value.ToCarthagePackageManifestFile(
            entry.Key.ToCarthagePackageOrigin(false),
            ManifestOrigin.FileSystem,
            entry.Key));
    }

    private async Task ProcessManifestFile(string projectPath, string cartfileContent, string filename,
        bool isPrivate)
    {
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Carthage);

        var packages = cartfileContent.ToCarthagePackageManifestFile(filename.ToCarthagePackageOrigin(isPrivate),
                ManifestOrigin.FileSystem, filename)
            .ToList();

        // Top-level packages are walked one after another, and an exception from one does not stop
        // the others.
        foreach (var package in packages)
        {
            try
            {
                await RecursiveBuildDependenciesTree(package, projectPath);
            }
            catch (Exception ex)
            {
                _logger.Info($"Failed to build dependencies for the package '{package.Url}'",
                    GetNormalizedMessage(ex));
                // If the status is already FailedButReturnedSomething, it is left unchanged; any
                // other status is set to Failed.
                if (_dependencyResolutionService.GetDependencyResolverStatus() !=
                    DependencyResolverStatus.FailedButReturnedSomething)
                {
                    _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
                }
            }
        }
    }

    private async Task RecursiveBuildDependenciesTree(CarthagePackage package, string projectPath,
        ResolvedDependencyV2? parent = null)
    {
        // A null parent means the package came from the project's own Cartfile. A package whose
        // origin is Private is marked as a development dependency.
        var isDirect = parent == null;
        var isDevelopment = package.Origin == PackageOrigin.Private;
        var packageKey = GetPackageGenericIdentifier(package);
        // This is set only after this call adds its key, so the finally block removes only its own
        // key. Without it, a re-entered call that returns early would remove the key of the outer
        // call that is still walking the package.
        var enteredWalk = false;

        try
        {
            var resolvedDependency = ToResolvedDependencyV2(package, isDirect, isDevelopment);

            // For a Github package, the version taken from the constraint is replaced by the
            // downloader's release version. If that lookup fails, the constraint version stays and
            // the failure is logged at debug level. The lookup runs even when an equivalent node
            // already exists and its result is then discarded.
            if (package.RepositoryType == PackageRepositoryType.Github && resolvedDependency != null)
            {
                try
                {
                    resolvedDependency.Id.Version = await _packageDownloader.GetReleaseVersion(package);
                }
                catch (Exception ex)
                {
                    _logger.Debug($"Failed to acquire version for the package '{package}'",
                        GetNormalizedMessage(ex));
                }
            }

            // A package already seen under the same key reuses the stored node, and the node just
            // built is dropped.
            if (TryGetEquivalentDependency(package, out var existedDependency))
            {
                resolvedDependency = existedDependency;
            }
            else
            {
                // Stored before the children are walked. A cycle therefore reaches the stored node;
                // re-entry into a package still being walked is stopped below.
                AddResolvedDependency(package, resolvedDependency!);
            }

            _dependencyResolutionService.AddDependency(resolvedDependency);
            if (!isDirect)
            {
                _dependencyResolutionService.AddChildDependency(parent, resolvedDependency);
            }

            if (package.RepositoryType is PackageRepositoryType.Git or PackageRepositoryType.Unknown)
            {
                if (!package.Url.Trim('"').StartsWith("https://github.com/"))
                {
                    _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
                }
            }

            // HashSet.Add returns false when the key is already on the path. The node has been
            // linked to its parent by this point, but its children are not walked again, which
            // ends the cycle.
            if (!_packagesInProgress.Add(packageKey))
            {
                return;
            }

            enteredWalk = true;

            var packageDependencies =
                await GetManifestDependencies(package, projectPath);

            var processManifest = packageDependencies.SelectMany(a=>a);

            foreach (var packageDependency in processManifest)
            {
                try
                {
                    if (resolvedDependency != null)
                    {
                        var url = packageDependency.Url.Trim('"', '\'');
                        var startIndex = 1 + url.LastIndexOf('/');
                        var caption = url.Substring(startIndex, url.Length - startIndex);
                        var dependencyFolder = Path.Combine(projectPath, CarthageCheckouts, caption);
                        await RecursiveBuildDependenciesTree(packageDependency, dependencyFolder, resolvedDependency);
                    }
                }
                catch (Exception)
                {
                    // A failing child is logged and marks the status Failed, and the loop goes on
                    // to the next sibling.
                    _logger.Info($"Failed to resolve dependency for the {resolvedDependency!.Id}");
                    _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
                }
            }
        }
        catch (Exception ex)
        {
            // This outer handler only logs and does not change the resolver status.
            var normalizedMessage = GetNormalizedMessage(ex);
            _logger.Info($"Failed to resolve the dependency for the package '{package.Url}'", normalizedMessage);
        }
        finally
        {
            if (enteredWalk)
            {
                _packagesInProgress.Remove(packageKey);
            }
        }
    }

    /// <summary>
    /// Only a GitHub rate-limit message is replaced, with guidance about the GithubToken variable;
    /// every other message is passed through unchanged.
    /// </summary>
    private static string GetNormalizedMessage(Exception ex)
    {
        var message = ex.Message;
        if (message.Contains("API rate limit exceeded"))
        {
            message =
                "Github API rate exceeded, set the 'GithubToken' environment variable to improve dependency resolution. " +
                "Token can be obtained at https://github.com/settings/tokens.";
        }

        return message;
    }

    /// <summary>
    /// A local checkout is preferred. Without one, the downloader collects the package's manifests,
    /// with projectPath passed along.
    /// </summary>
    private async Task<IEnumerable<CarthageManifestFile>> GetManifestDependencies(CarthagePackage package,
        string projectPath)
    {
        if (PackageAlreadyDownloaded(projectPath, package, out var downloadedPath))
        {
            var content = await GetTransitiveProjectFilesContent(downloadedPath);
            return GetLocalFilesManifest(content);
        }

        return await _packageDownloader
            .CollectInformationFromPackageReference(package, projectPath);
    }

    /// <summary>
    /// Builds the node's name and version. With AnyVersion the version comes from
    /// ResolvedVersionTag. A Github URL has each / replaced by :, so owner/repo becomes owner:repo.
    /// An empty resolved URL, for example when a binary lookup failed, falls back to the package's
    /// own URL. Quotes are trimmed from both name and version, and every call creates a new Guid.
    /// </summary>
    private ResolvedDependencyV2 ToResolvedDependencyV2(CarthagePackage package,
        bool isDirect,
        bool isDevelopment)
    {
        var (constraintType, constraintVersion) = package.VersionConstraint;
        var packageVersion = constraintVersion;
        if (package.VersionConstraint is AnyVersion)
        {
            packageVersion = ResolvedVersionTag(package);
        }

        packageVersion = packageVersion.Trim('"');

        var resolvedUrl = ToResolvedUrl(package).Trim('"');
        if (!string.IsNullOrWhiteSpace(resolvedUrl) && package.RepositoryType == PackageRepositoryType.Github)
        {
            resolvedUrl = resolvedUrl.Replace('/', ':');
        }

        if (string.IsNullOrEmpty(resolvedUrl))
        {
            resolvedUrl = package.Url.Trim('"');
        }

        return CreateCarthage(Guid.NewGuid(), resolvedUrl, packageVersion, isDirect, isDevelopment);
    }

    /// <summary>
    /// Gives "latest" only when the constraint type is Unknown; any other type returns the
    /// constraint's own version string unchanged.
    /// </summary>
    private static string ResolvedVersionTag(CarthagePackage package)
    {
        var (constraintType, constraintVersion) = package.VersionConstraint;
        var packageVersion = constraintType switch
        {
            PackageVersionConstraint.Unknown => "latest",
            _ => constraintVersion
        };

        return packageVersion;
    }

    private static ResolvedDependencyV2 CreateCarthage(Guid nodeId, string name, string version, bool isDirect,
        bool isDevelopment) =>
        new(
            nodeId,
            name,
            version,
            isDirect,
            isDevelopment,
            ResolvingModuleType.Carthage,
            false,
            false,
            null,
            null
        )
        {
        };

    /// <summary>
    /// Only a Binary package triggers the HTTP lookup of a version-specific URL, using its possibly
    /// quoted constraint version. Every other type keeps its URL as is.
    /// </summary>
    private string ToResolvedUrl(CarthagePackage package)
    {
        var (constraintType, constraintVersion) = package.VersionConstraint;
        var packageResolvedUrl = package.RepositoryType switch
        {
            PackageRepositoryType.Binary => _carthageBinaryPackageService.GetUrlForVersion(package.Url,
                constraintVersion),
            PackageRepositoryType.Github => package.Url,
            PackageRepositoryType.Git => package.Url,
            PackageRepositoryType.Unknown => package.Url,
            _ => package.Url
        };
        return packageResolvedUrl;
    }

    /// <summary>
    /// Key example: a Github package with URL "owner/repo" in quotes gives Github:owner/repo.
    /// Trimming the quotes lets the quoted and unquoted forms share a key.
    /// </summary>
    private static string GetPackageGenericIdentifier(CarthagePackage package) =>
        $"{package.RepositoryType}:{package.Url.Trim('"')}";

    private bool TryGetEquivalentDependency(CarthagePackage package,
        out ResolvedDependencyV2 dependency) =>
        _resolvedDeps.TryGetValue(GetPackageGenericIdentifier(package), out dependency);

    /// <summary>
    /// The indexer overwrites any earlier node stored under the same key.
    /// </summary>
    private void AddResolvedDependency(CarthagePackage package, ResolvedDependencyV2 dependency) =>
        _resolvedDeps[GetPackageGenericIdentifier(package)] = dependency;
}

/// <summary>
/// Holds a project path, the Cartfile text found there and whether that text came from
/// Cartfile.private. CartfileContent is null when built from a directory that does not exist.
/// </summary>
public sealed class CarthageProjectFilesContent
{
    public string ProjectPath { get; }
    public string CartfileContent { get; }
    public bool IsPrivate { get; }

    public CarthageProjectFilesContent(string projectPath, string cartfileContent, bool isPrivate)
    {
        ProjectPath = projectPath;
        CartfileContent = cartfileContent;
        IsPrivate = isPrivate;
    }
}
