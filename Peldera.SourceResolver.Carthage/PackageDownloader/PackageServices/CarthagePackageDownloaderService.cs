/*
 * Resolves which git reference a Carthage package's requirement names, then inspects that
 * revision. GetReference lists the remote's tags and keeps the highest parseable tag that meets
 * the requirement; a quoted git reference is used as written.
 * CollectInformationFromPackageReference shallow-clones that reference into a fresh temporary
 * folder registered with the disposable folder. It then parses the first manifest found there. All
 * git calls go through RunGit, which throws on failure.
 */
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Carthage.DTO;
using Peldera.SourceResolver.Carthage.DTO.Enum;
using Peldera.SourceResolver.Carthage.Extensions;
using Peldera.SourceResolver.Carthage.Providers;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;

namespace Peldera.SourceResolver.Carthage.PackageDownloader.PackageServices;

/// <summary>
/// Looks up a referenced package with git: its release tags (git ls-remote) to pick the version its requirement allows,
/// and a shallow clone of that version in a temporary folder to read its own Cartfile.resolved, Cartfile or Cartfile.private.
/// </summary>
public sealed class CarthagePackageDownloaderService : ICarthagePackageDownloaderService
{
    private const string ListTagsCommand = "git ls-remote --tags -- \"{0}\"";
    /// <summary>
    /// {0} is either empty or a "--branch" option ending in a space. The "--" keeps the URL and
    /// folder from being read as options.
    /// </summary>
    private const string CloneCommand = "git clone --quiet --depth=1 {0}-- \"{1}\" \"{2}\"";
    private const string TagsPrefix = "refs/tags/";
    private const string CartfilePrivate = "Cartfile.private";
    /// <summary>
    /// The order sets the preference: the resolved file wins over Cartfile, and Cartfile.private is
    /// read only when neither exists.
    /// </summary>
    private static readonly string[] ManifestFiles = ["Cartfile.resolved", "Cartfile", CartfilePrivate];

    private readonly ICommandExecutor _commandExecutor;
    private readonly ICarthageDisposableFolder _disposableFolder;
    private readonly IProjectContextProvider _projectContextProvider;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    public CarthagePackageDownloaderService(ICommandExecutor commandExecutor, ICarthageDisposableFolder disposableFolder,
        IProjectContextProvider projectContextProvider, IFileSystem fileSystem, IExtendedLogger logger)
    {
        _commandExecutor = commandExecutor;
        _disposableFolder = disposableFolder;
        _projectContextProvider = projectContextProvider;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public async Task<string> GetReleaseVersion(CarthagePackage package) =>
        await GetReference(package) ?? throw new InvalidOperationException($"{RepositoryUrl(package)} has no release");

    public async Task<IEnumerable<CarthageManifestFile>> CollectInformationFromPackageReference(CarthagePackage package,
        string projectPath)
    {
        // Binary packages have no git repository to clone, so they contribute no manifest.
        if (package.RepositoryType == PackageRepositoryType.Binary)
            return [];

        var reference = await GetReference(package);
        // A new GUID folder per call keeps concurrent clones apart. Registering the folder lets it
        // be deleted later together with the others.
        var folder = _fileSystem.Path.Combine(_projectContextProvider.GetProjectContext().TemporaryFilesPath,
            "carthage-" + Guid.NewGuid().ToString("N"));
        _disposableFolder.AddFolder(folder);

        // Without a reference the clone takes the remote's default branch.
        var branch = reference == null ? string.Empty : $"--branch \"{reference}\" ";
        await RunGit(folder, string.Format(CloneCommand, branch, RepositoryUrl(package), folder));

        foreach (var manifestFile in ManifestFiles)
        {
            var path = _fileSystem.Path.Combine(folder, manifestFile);
            if (!_fileSystem.File.Exists(path))
                continue;

            _logger.Debug($"Reading {manifestFile} of {package}");
            var content = await _fileSystem.File.ReadAllTextAsync(path);
            // Only the first manifest found is returned. Its packages are marked Private only when
            // it is Cartfile.private.
            return [content.ToCarthagePackageManifestFile(manifestFile.ToCarthagePackageOrigin(manifestFile == CartfilePrivate),
                ManifestOrigin.FileSystem, manifestFile)];
        }

        return [];
    }

    /// <summary>
    /// The git reference a package's requirement names: a quoted reference as written, else the highest release tag
    /// that meets it; null when the package has no requirement and no release (its default branch).
    /// </summary>
    private async Task<string?> GetReference(CarthagePackage package)
    {
        var (kind, version) = package.VersionConstraint;
        if (kind == PackageVersionConstraint.GitReference)
            return version.Trim('"');

        var url = RepositoryUrl(package);
        var output = await RunGit(_projectContextProvider.GetProjectContext().TemporaryFilesPath, string.Format(ListTagsCommand, url));
        // Each ls-remote line is "<hash>\trefs/tags/<name>"; peeled entries end in "^{}", and
        // Distinct merges them with their tag. Worked example: tags v1.0, v1.4 and 2.0 under "~>
        // 1.2" select "v1.4" as written, because 2.0 has another major version.
        var tag = output.Split('\n')
            .Select(line => line.Split('\t').LastOrDefault()?.Trim() ?? string.Empty)
            .Where(reference => reference.StartsWith(TagsPrefix))
            .Select(reference => reference[TagsPrefix.Length..].Replace("^{}", string.Empty))
            .Distinct()
            .Select(name => (Name: name, Version: CarthageVersion.TryParse(name, out var parsed) ? parsed : null))
            .Where(candidate => candidate.Version != null && package.VersionConstraint.IsSatisfiedBy(candidate.Version))
            .OrderByDescending(candidate => candidate.Version)
            .Select(candidate => candidate.Name)
            .FirstOrDefault();

        // With no requirement and no release, the null is returned so the clone uses the default
        // branch. Any other requirement without a match is an error.
        if (tag == null && kind != PackageVersionConstraint.Any)
            throw new InvalidOperationException($"No release of {url} meets '{package.VersionConstraint}'");

        return tag;
    }

    private static string RepositoryUrl(CarthagePackage package)
    {
        var url = package.Url.Trim('"', '\'');
        return package.RepositoryType == PackageRepositoryType.Github && !url.Contains("://")
            ? $"https://github.com/{url}.git"
            : url;
    }

    private async Task<string> RunGit(string workingDirectory, string command)
    {
        // GIT_TERMINAL_PROMPT=0 makes git fail instead of waiting for credentials on a private
        // remote.
        var environment = new Dictionary<string, string> { { "GIT_TERMINAL_PROMPT", "0" } };
        var result = await _commandExecutor.ExecuteCommand(
            new CommandRequest(workingDirectory, command, environment, ExecutionEnvironment.Default));

        // A failing ls-remote or clone stops the whole lookup with the git error text.
        if (result.ExitCode != 0)
            throw new InvalidOperationException($"'{command}' failed: {result.Error}");

        return result.Output ?? string.Empty;
    }
}
