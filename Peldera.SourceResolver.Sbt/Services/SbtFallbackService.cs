/*
 * Creates stub entries in the user's local Ivy repository for modules that an sbt run reported as
 * unresolvable. GenerateFallbackFiles pulls module identifiers out of the command output, reads
 * the embedded ivy.xml template once, and starts one folder task per module, awaiting them all.
 * Each task writes an ivy descriptor and a copy of an embedded jar under <user
 * path>/.ivy2/local/<organisation>/<module>/<revision>. The returned folder list is what
 * RemoveFallbackFiles later deletes. Write and delete failures are logged as warnings instead of
 * being thrown.
 */
using System.IO.Abstractions;
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.Infrastructure.EmbeddedResources;

namespace Peldera.SourceResolver.Sbt.Services;

public sealed class SbtFallbackService : ISbtFallbackService
{
    private readonly IUserContext _userContext;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly IEmbeddedResourceProvider _resourceProvider;

    /// <summary>
    /// Error lines carry organisation:module:revision, while warning lines use Ivy notation
    /// organisation#module;revision. The greedy groups split at the last separators, so
    /// "org.foo#bar_2.12;1.0" gives organisation org.foo, module bar_2.12 and revision 1.0.
    /// </summary>
    private const string ErrorModuleNotFoundRegex = @"Error\s*downloading\s*(?<dep>[^\n]*)";
    private const string ErrorModuleDataRegex = @"(?<organisation>.*):(?<module>.*):(?<revision>.*)";
    private const string WarnModuleNotFoundRegex = @"module\s*not\s*found:\s*(?<dep>[^\n]*)";
    private const string WarnModuleDataRegex = @"(?<organisation>.*)#(?<module>.*);(?<revision>.*)";

    private readonly CancellationTokenContext _cancellationToken;

    public SbtFallbackService(
        IFileSystem fileSystem,
        IUserContextProvider userContextProvider,
        IExtendedLogger logger,
        ICancellationTokenProvider cancellationTokenProvider,
        IEmbeddedResourceProvider resourceProvider)
    {
        _fileSystem = fileSystem;
        _userContext = userContextProvider.GetUserContext();
        _logger = logger;
        _resourceProvider = resourceProvider;
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
    }

    /// <summary>
    /// Modules whose identifiers could not be parsed into safe path segments come back as empty
    /// strings and are filtered out. The result holds only folders that were actually targeted.
    /// </summary>
    public async Task<IEnumerable<string>> GenerateFallbackFiles(string commandOutput)
    {
        var failedModules = GetFailedModules(commandOutput);
        var ivyTemplate = await ReadIvyDependencyTemplate();

        var depFolders = await failedModules
            .Select(failedModule => CreateDependencyFolder(failedModule, ivyTemplate))
            .WhenAllAsync();

        return depFolders.Where(depFolder => !string.IsNullOrEmpty(depFolder)).ToList();
    }

    /// <summary>
    /// Each folder is deleted recursively. A failure on one folder is logged and does not stop the
    /// remaining deletions.
    /// </summary>
    public void RemoveFallbackFiles(IEnumerable<string> depFolders)
    {
        foreach (var depFolder in depFolders)
        {
            try
            {
                _fileSystem.Directory.Delete(depFolder, true);
            }
            catch (Exception ex)
            {
                _logger.Warning($"Failed to delete directory {depFolder} due to an error", ex);
            }
        }
    }

    private async Task<string> CreateDependencyFolder(string failedModule, string ivyTemplate)
    {
        // The warning notation is tried first. If neither pattern matches, every group value is an
        // empty string, which IsPlainSegment rejects.
        var match = Regex.Match(failedModule, WarnModuleDataRegex, RegexOptions.IgnoreCase | RegexOptions.Multiline);

        if (!match.Success)
        {
            match = Regex.Match(failedModule, ErrorModuleDataRegex, RegexOptions.IgnoreCase | RegexOptions.Multiline);
        }

        var module = match.Groups["module"].Value;
        var revision = match.Groups["revision"].Value;
        var organization = match.Groups["organisation"].Value;

        // Every part must be a single path segment so that Path.Combine stays inside the
        // organisation folder. For example, "a/b" fails because GetFileName returns "b".
        if (!IsPlainSegment(organization) || !IsPlainSegment(module) || !IsPlainSegment(revision))
        {
            return string.Empty;
        }

        // Replace substitutes every occurrence of each placeholder in the shared template copy,
        // leaving the original template string unchanged for the other tasks.
        var ivyTemplateWithValues = ivyTemplate.Replace("@module", module);
        ivyTemplateWithValues = ivyTemplateWithValues.Replace("@revision", revision);
        ivyTemplateWithValues = ivyTemplateWithValues.Replace("@organization", organization);

        var depFolder = CreateDependencyFolder(organization);
        var depInnerFolders = _fileSystem.Path.Combine(depFolder, module, revision);

        // Both writers swallow their own errors, so the folder path is returned even if a file
        // could not be written.
        await WriteDependencyXmlFile(depInnerFolders, ivyTemplateWithValues);
        await WriteDependencyJarFile(depInnerFolders, module);

        return depInnerFolders;
    }

    private bool IsPlainSegment(string value)
    {
        return !string.IsNullOrEmpty(value) && value != "." && value != ".."
            && _fileSystem.Path.GetFileName(value) == value;
    }

    /// <summary>
    /// Only builds the organisation-level path; no directory is created here.
    /// </summary>
    private string CreateDependencyFolder(string organization)
    {
        var userFilePath = _userContext.GetUserFilePath();
        return _fileSystem.Path.Combine(userFilePath, ".ivy2", "local", organization);
    }

    /// <summary>
    /// Warning lines take precedence, and error lines are scanned only when no warning matched. The
    /// HashSet drops duplicates after trimming, so a module reported twice yields one folder.
    /// </summary>
    private IEnumerable<string> GetFailedModules(string commandOutput)
    {
        var matches = Regex.Matches(commandOutput, WarnModuleNotFoundRegex, RegexOptions.IgnoreCase | RegexOptions.Multiline);

        if (!matches.Any())
        {
            matches = Regex.Matches(commandOutput, ErrorModuleNotFoundRegex, RegexOptions.IgnoreCase | RegexOptions.Multiline);
        }

        var failedModules = new HashSet<string>();

        foreach (Match match in matches)
        {
            failedModules.Add(match.Groups["dep"].Value.Trim());
        }

        return failedModules;
    }

    private async Task<string> ReadIvyDependencyTemplate()
    {
        await using var resourceStream = _resourceProvider.GetResourceStream<NamespaceProvider>(@"Resources.ivy.xml");
        using var reader = new StreamReader(resourceStream);

        return await reader.ReadToEndAsync(_cancellationToken.ScanCombinedCancellationToken);
    }

    private async Task WriteDependencyXmlFile(string fileDir, string fileContent)
    {
        try
        {
            var fileName = _fileSystem.Path.Combine(fileDir, @"ivys", "ivy.xml");

            await _fileSystem.WriteFileAsync(fileName, fileContent, _cancellationToken.ScanCombinedCancellationToken);
        }
        catch (Exception ex)
        {
            _logger.Warning($"Failed to create dependency xml file {fileDir} due to an error", ex);
        }
    }

    /// <summary>
    /// Every module gets the same embedded jar content, saved under the module's name in a jars
    /// subfolder.
    /// </summary>
    private async Task WriteDependencyJarFile(string fileDir, string module)
    {
        try 
        {
            var fileName = _fileSystem.Path.Combine(fileDir, @"jars", $"{module}.jar");
            await using var resourceStream = _resourceProvider.GetResourceStream<NamespaceProvider>(@"Resources.jar-file.jar");

            await _fileSystem.CopyTo(resourceStream, fileName, _cancellationToken.ScanCombinedCancellationToken);
        }
        catch (Exception ex)
        {
            _logger.Warning($"Failed to create dependency jar file {fileDir} due to an error", ex);
        }
    }
}
