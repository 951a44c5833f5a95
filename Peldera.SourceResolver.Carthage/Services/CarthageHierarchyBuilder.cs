/*
 * Builds a dependency graph for a Carthage project and reports it to an
 * IDependencyResolutionService. Packages parsed from the given Cartfile content are walked
 * depth-first. Each package becomes a ResolvedDependencyV2 that is added and linked to its parent,
 * then its own manifest is read from Carthage/Checkouts or fetched by the downloader. Nodes are
 * shared by repository type plus URL, a path set stops cycles, and failures mark the result
 * Partial.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Carthage.Extensions;
using Peldera.SourceResolver.Carthage.PackageDownloader.PackageServices;
using Peldera.SourceResolver.Carthage.Providers;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Carthage.Services
{
    using Carthage = Peldera.SourceResolver.Carthage.DTO;

    public sealed class CarthageHierarchyBuilder : ICarthageHierarchyBuilder
    {
        private readonly ICarthagePackageDownloaderService _packageDownloader;
        private readonly ICarthageBinaryPackageService _carthageBinaryPackageService;
        private readonly ICarthageDisposableFolder _carthageDisposableFolder;
        /// <summary>
        /// This field is not readonly because each HierarchyBuilder call sets it, and every later
        /// private method uses it, so the walk has to start there.
        /// </summary>
        private IDependencyResolutionService _dependencyResolutionService;
        private readonly IFileSystem _fileSystem;
        private readonly IExtendedLogger _logger;

        private static string CarthageCheckouts { get; } = Path.Combine("Carthage", "Checkouts");
        private static string Cartfile => "Cartfile";
        private static string CartfileResolved => "Cartfile.resolved";
        private static string CartfilePrivate => "Cartfile.private";

        /// <summary>
        /// Maps the 'RepositoryType:url' key to the first node made for it, so a package met again
        /// anywhere in the tree reuses that node; entries persist across calls on the same
        /// instance.
        /// </summary>
        private readonly IDictionary<string, ResolvedDependencyV2> _resolvedDeps = new ConcurrentDictionary<string, ResolvedDependencyV2>();
        /// <summary>
        /// Holds the keys of packages whose children are being walked on the current recursion
        /// path; meeting one of these keys again means a cycle, and its children are skipped.
        /// </summary>
        private readonly HashSet<string> _packagesInProgress = new HashSet<string>();

        public CarthageHierarchyBuilder(ICarthagePackageDownloaderService packageDownloader,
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
        }

        public async Task HierarchyBuilder(IDependencyResolutionService dependencyResolutionService,
            CarthageProjectFilesContent projectFilesContent)
        {
            _dependencyResolutionService = dependencyResolutionService;
            var projectPath = projectFilesContent.ProjectPath;
            var cartfileContent = projectFilesContent.CartfileContent;
            var isPrivate = projectFilesContent.IsPrivate;

            // Disposal happens only after the whole walk has finished, and it is skipped when the
            // content is blank or the walk throws.
            if (!string.IsNullOrWhiteSpace(cartfileContent))
            {
                await ProcessManifestFile(projectPath, cartfileContent, Cartfile, isPrivate);
                _carthageDisposableFolder.DisposeAll();
            }
        }

        private bool PackageAlreadyDownloaded(string projectPath,
            Carthage.CarthagePackage package,
            out string downloadedPath)
        {
            // Only the existence of projectPath/Carthage/Checkouts/<FolderPath()> decides whether
            // the package counts as downloaded.
            downloadedPath = Path.Combine(projectPath, CarthageCheckouts, package.FolderPath());
            return _fileSystem.Directory.Exists(downloadedPath);
        }

        private async Task<CarthageProjectFilesContent> GetTransitiveProjectFilesContent(string localPath)
        {
            var (cartfileContent, isPrivate) = await GetRelevantCartfileContent(localPath);

            return new CarthageProjectFilesContent(
                localPath,
                cartfileContent,
                isPrivate
            );
        }

        private async Task<(string content, bool isPrivate)> GetRelevantCartfileContent(string localPath)
        {
            // A missing folder returns default, which is (null, false), so callers get null
            // content rather than an empty string.
            if (!_fileSystem.Directory.Exists(localPath))
                return default;

            // An IOException is logged with the folder prefix cut from the path and becomes empty
            // content, so one unreadable file does not stop the walk; other exceptions propagate.
            async Task<(string, bool)> Read(string localFilePath, bool isPrivate)
            {
                try
                {
                    return (await _fileSystem.File.ReadAllTextAsync(localFilePath), isPrivate);
                }
                catch (IOException exception)
                {
                    _logger.Info($"Could not read file {localFilePath.Replace(localPath, "")}", GetNormalizedMessage(exception));
                    return (string.Empty, false);
                }
            }

            var cartfileResolvedPath = Path.Combine(localPath, CartfileResolved);
            var cartfilePath = Path.Combine(localPath, Cartfile);
            var cartfilePrivatePath = Path.Combine(localPath, CartfilePrivate);
            
            // Only one file is read, in this priority: Cartfile.resolved, then Cartfile, then
            // Cartfile.private, and only the last is marked private. If Cartfile.resolved exists
            // but cannot be read, the other files are not tried.
            if (_fileSystem.File.Exists(cartfileResolvedPath))
                return await Read(cartfileResolvedPath, false);
            
            if (_fileSystem.File.Exists(cartfilePath))
                return await Read(cartfilePath, false);
            
            if (_fileSystem.File.Exists(cartfilePrivatePath))
                return await Read(cartfilePrivatePath, true);

            return (string.Empty, false);
        }

        private static IEnumerable<Carthage.CarthageManifestFile> GetLocalFilesManifest(CarthageProjectFilesContent filesContent)
        {
            // Only the Cartfile key is ever set, so the result holds at most one manifest. Content
            // read from any of the three files is parsed under that name with a non-private
            // origin.
            var files = new Dictionary<string, string>();

            if (!string.IsNullOrEmpty(filesContent.CartfileContent))
            {
                files[Cartfile] = filesContent.CartfileContent;
            }

            return files.Select(entry =>
                entry.Value.ToCarthagePackageManifestFile(entry.Key.ToCarthagePackageOrigin(false), Carthage.Enum.ManifestOrigin.FileSystem, entry.Key));
        }

        private async Task ProcessManifestFile(string projectPath,
            string cartfileContent, string filename, bool isPrivate)
        {
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Carthage);
            var packages = cartfileContent
                .ToCarthagePackageManifestFile(filename.ToCarthagePackageOrigin(isPrivate), Carthage.Enum.ManifestOrigin.FileSystem, filename)
                .ToList();

            foreach (var package in packages)
            {
                // A failure for one top-level package is logged and sets the status to Partial
                // unless it is already Blocked, so the remaining packages are still processed.
                try
                {
                    await RecursiveBuildDependenciesTree(package, projectPath);
                }
                catch (Exception exception)
                {
                    _logger.Info($"Failed to build dependencies for the package '{package.Url}'",
                        GetNormalizedMessage(exception));

                    if (_dependencyResolutionService.GetDependencyResolverStatus() !=
                        DependencyResolverStatus.Blocked)
                    {
                        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Partial);
                    }
                }
            }
        }

        /// <summary>
        /// Adds one package to the graph and recurses into its manifest. A default parent marks the
        /// node as direct. Exceptions raised inside are caught and logged here rather than thrown
        /// to the caller.
        /// </summary>
        private async Task RecursiveBuildDependenciesTree(Carthage.CarthagePackage package,
            string projectPath, ResolvedDependencyV2 parent = default)
        {
            bool isDirect = parent == default;
            bool isDevelopment = package.Origin == Carthage.Enum.PackageOrigin.Private;
            var packageKey = GetPackageGenericIdentifier(package);
            var enteredWalk = false;

            try
            {
            
                // The node is built before the reuse check, so a new Guid and, for GitHub
                // packages, a release-version request happen even when an existing node then
                // replaces it.
                var childDependency = await ToResolvedDependencyV2(package, isDirect, isDevelopment);

                if (package.RepositoryType == Carthage.Enum.PackageRepositoryType.Github && childDependency != default)
                {
                    try
                    {
                        // For GitHub packages the version taken from the constraint is overwritten
                        // with the downloader's release version; if that call fails, the
                        // constraint version stays.
                        childDependency.Id.Version = await _packageDownloader.GetReleaseVersion(package);
                    }
                    catch (Exception exception)
                    {
                        _logger.Debug($"Failed to acquire version for the package '{package}'", GetNormalizedMessage(exception));
                    }
                }

                // Check if this dependency was processed earlier - re-use it instead of creating new
                // The only unique identifier - URL + Source - UUID, VERSION is not relaible
                if (TryGetEquivalentDependency(package, out var dep))
                {
                    // A reused node keeps the version and the direct/development flags of the
                    // first occurrence, even when this occurrence has different ones.
                    childDependency = dep;
                }
                else
                {
                    AddResolvedDependency(package, childDependency);
                }

                // This is called for every occurrence, including reused nodes, so the same node
                // object is passed once per place it appears in the tree.
                _dependencyResolutionService.AddDependency(childDependency);

                if (isDirect == false)
                {
                    _dependencyResolutionService.AddChildDependency(parent, childDependency);
                }

                // Carthage discovers only GitHub dependencies properly
                switch (package.RepositoryType)
                {
                    case Carthage.Enum.PackageRepositoryType.Git:
                    case Carthage.Enum.PackageRepositoryType.Unknown:
                        // Git and Unknown packages outside github.com make the whole result
                        // Partial even though their node was added. This call does not check for
                        // Blocked first.
                        if (!package.Url.Trim('"').StartsWith("https://github.com/"))
                        {
                            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Partial);
                        }

                        break;
                }

                // Add returns false when the key is already on the current path, for example
                // A→B→A. The node and the B→A edge are still recorded, but A's children are not
                // walked a second time.
                if (!_packagesInProgress.Add(packageKey))
                {
                    return;
                }

                // This is set only after this call added the key, so the finally block removes
                // only its own key, and an early return leaves the outer caller's key in place.
                enteredWalk = true;

                var manifestDependencies = await GetManifestDependencies(package, projectPath);

                foreach (var manifestDependency in manifestDependencies.SelectMany(a => a))
                {
                    if (childDependency != default)
                    {
                        try
                        {
                            var url = manifestDependency.Url.Trim('"', '\'');
                            var folder = url[(1 + url.LastIndexOf('/'))..];
                            var packagePath = Path.Combine(projectPath, CarthageCheckouts, folder);

                            await RecursiveBuildDependenciesTree(manifestDependency, packagePath, childDependency);
                        }
                        catch (Exception)
                        {
                            _logger.Info($"Failed to resolve dependency for the {childDependency.Id}");
                            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus
                                .Partial);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Exceptions not handled above, such as those from building the node or reading
                // the manifest, are only logged, and this path leaves the resolver status
                // unchanged.
                string message = GetNormalizedMessage(exception);
                _logger.Info($"Failed to resolve the dependency for the package '{package.Url}'", message);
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
        /// Replaces a GitHub rate-limit error text with advice to set the GithubToken environment
        /// variable; any other message is returned unchanged.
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

        private async Task<IEnumerable<Carthage.CarthageManifestFile>> GetManifestDependencies(
            Carthage.CarthagePackage package,
            string projectPath)
        {
            if (PackageAlreadyDownloaded(projectPath, package, out var downloadedPath))
            {
                var packageFilesContent = await GetTransitiveProjectFilesContent(downloadedPath);
                return GetLocalFilesManifest(packageFilesContent);
            }

            return await _packageDownloader.CollectInformationFromPackageReference(package, projectPath);
        }

        private async Task<ResolvedDependencyV2> ToResolvedDependencyV2(Carthage.CarthagePackage package, bool isDirect,
            bool isDevelopment)
        {
            // The version is the second part of the constraint. For AnyVersion constraints it is
            // replaced by ResolvedVersionTag, which gives "latest" for the Any kind.
            var (_, resolvedVersion) = package.VersionConstraint;

            if (package.VersionConstraint is Carthage.VersionConstraint.AnyVersion)
            {
                resolvedVersion = ResolvedVersionTag(package);
            }
            
            resolvedVersion = resolvedVersion.Trim('"');

            // The name is the resolved URL with its quotes removed; for GitHub, slashes become
            // colons, so owner/repo becomes owner:repo. An empty result, such as from a failed
            // binary lookup, falls back to the package URL.
            var resolvedDependencyName = await ToResolvedUrl(package);
            resolvedDependencyName = resolvedDependencyName.Trim('"');
            if (!string.IsNullOrWhiteSpace(resolvedDependencyName) &&
                package.RepositoryType == Carthage.Enum.PackageRepositoryType.Github)
            {
                resolvedDependencyName = resolvedDependencyName.Replace('/', ':');
            }

            if (string.IsNullOrEmpty(resolvedDependencyName))
            {
                resolvedDependencyName = package.Url.Trim('"');
            }

            return CreateCarthage(
                Guid.NewGuid(),
                resolvedDependencyName,
                resolvedVersion,
                isDirect,
                isDevelopment);
        }

        /// <summary>
        /// Gives "latest" for an Any constraint and the constraint's own version for every other
        /// kind; the inner switch has only a default branch, so all repository types get the same
        /// result.
        /// </summary>
        private static string ResolvedVersionTag(Carthage.CarthagePackage package)
        {
            var (kind, version) = package.VersionConstraint;
            switch (kind)
            {
                case Carthage.Enum.PackageVersionConstraint.Any:
                    switch (package.RepositoryType)
                    {
                        default:
                            version = "latest";
                            break;
                    }
                    break;
            }

            return version;
        }

        private static ResolvedDependencyV2 CreateCarthage(Guid nodeId, string name, string version, bool isDirect, bool isDevelopment)
        {
            return new ResolvedDependencyV2(
                nodeId,
                name,
                version,
                isDirect,
                isDevelopment,
                ResolvingModuleType.Carthage);
        }

        /// <summary>
        /// Only Binary packages are resolved remotely, to the download URL for the constraint's
        /// version; every other type returns the URL as written, quotes included.
        /// </summary>
        private async Task<string> ToResolvedUrl(Carthage.CarthagePackage package)
        {
            var url = package.Url;
            var (_, version) = package.VersionConstraint;
            switch (package.RepositoryType)
            {
                case Carthage.Enum.PackageRepositoryType.Binary:
                    return await _carthageBinaryPackageService.GetUrlForVersion(url, version);
                case Carthage.Enum.PackageRepositoryType.Github:
                    return url;
                case Carthage.Enum.PackageRepositoryType.Git:
                    return url;
                case Carthage.Enum.PackageRepositoryType.Unknown:
                    return url;
                default:
                    return url;
            }
        }
        
        /// <summary>
        /// For `github "owner/repo"` this gives Github:owner/repo with the quotes trimmed, so the
        /// same URL under another repository type counts as a different package.
        /// </summary>
        private static string GetPackageGenericIdentifier(Carthage.CarthagePackage package)
        {
            return $"{package.RepositoryType.ToString()}:{package.Url.Trim('"')}";
        }

        private bool TryGetEquivalentDependency(Carthage.CarthagePackage package, out ResolvedDependencyV2 dependency)
        {
            return _resolvedDeps.TryGetValue(GetPackageGenericIdentifier(package), out dependency);
        }
        
        private void AddResolvedDependency(Carthage.CarthagePackage package, ResolvedDependencyV2 dependency)
        {
            _resolvedDeps[GetPackageGenericIdentifier(package)] = dependency;
        }
    }
}
