/*
 * Builds a map from framework assembly name to the framework version that ships it, read from
 * FrameworkList.xml documents. The lists come either from embedded resources grouped by platform
 * folder, or from the reference packs of the installed .NET SDK, where the pack version whose
 * major matches the SDK's major is picked. Both paths feed PopulateDependencies, which parses each
 * list's File elements, derives a version from the resource name or file path, and merges the
 * entries, keeping the highest version per assembly. Any exception discards all partial entries
 * and yields an empty map.
 */
using System.IO.Abstractions;
using System.Xml.Linq;

using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.EmbeddedResources;
using Peldera.SourceResolver.Nuget.Services;
using Peldera.SourceResolver.Nuget.TargetFramework;

using NuGet.Versioning;

namespace Peldera.SourceResolver.Nuget.Replacements;

public sealed class FrameworkDependenciesProvider : IFrameworkDependenciesProvider
{
    private readonly IDotNetInfoService _dotNetInfoService;
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;
    /// <summary>
    /// Anchor type for the GetResourceNames and OpenResourceStream extension calls, which list and
    /// open the embedded framework lists.
    /// </summary>
    private readonly Type _namespaceProvider;

    public FrameworkDependenciesProvider(
        IDotNetInfoService dotNetInfoService,
        IExtendedLogger logger,
        IFileSystem fileSystem)
    {
        _dotNetInfoService = dotNetInfoService;
        _logger = logger;
        _fileSystem = fileSystem;
        _namespaceProvider = typeof(INamespaceProvider);
    }

    /// <summary>
    /// Fills one dictionary in place from the chosen source. Any exception from either path,
    /// including malformed XML, is logged as a warning, and the partly filled map is replaced with
    /// an empty one, so callers get either a full result or none.
    /// </summary>
    public async Task<IDictionary<string, string>> GetFrameworkDependencies(
        DotNetPlatform dotNetPlatform,
        ExecutionEnvironment executionEnvironment,
        bool useResources = true)
    {
        var result = new Dictionary<string, string>();
        
        try
        {
            if (useResources)
            {
                await GetFrameworkDependenciesFromResources(result, dotNetPlatform);
            }
            else
            {
                await GetFrameworkDependenciesFromPacks(result, executionEnvironment);
            }
        }
        catch (Exception e)
        {
            _logger.Warning("Something went wrong while looking for framework dependencies. Replacements will not be made.", e);
            result = new Dictionary<string, string>();
        }

        return result;
    }

    private async Task GetFrameworkDependenciesFromResources(Dictionary<string, string> result, DotNetPlatform dotNetPlatform)
    {
        // Unknown platforms map to an empty folder and return with no entries, which is not
        // treated as an error.
        var resourcesFolder = GetResourceFolder(dotNetPlatform);
        if (resourcesFolder.IsNullOrEmpty())
        {
            return;
        }
        
        // Prefixing gives a fragment such as 'Resources.net8' that PopulateDependencies matches by
        // substring against each embedded resource name.
        resourcesFolder = $"Resources.{resourcesFolder}";

        var resourceNames = _namespaceProvider.GetResourceNames();
        await PopulateDependencies(result, resourcesFolder, resourceNames);
    }

    private async Task GetFrameworkDependenciesFromPacks(Dictionary<string, string> result, ExecutionEnvironment executionEnvironment)
    {
        var dotNetVersion = await _dotNetInfoService.GetDotNetVersion(executionEnvironment);
        var refDirectoryPath = await _dotNetInfoService.GetDotNetPacksFolder(executionEnvironment);

        IEnumerable<string> references = new List<string>();

        // Each child of the packs folder is one pack, and its children are version folders; at
        // most one of them is turned into a FrameworkList.xml path.
        foreach (var refDirectory in _fileSystem.Directory.GetDirectories(refDirectoryPath))
        {
            var versionsDirectories = _fileSystem.Directory.GetDirectories(refDirectory);
            var refPath = GetFrameworkListXmlPath(versionsDirectories, refDirectory, dotNetVersion);
            
            // Packs with no version folder matching the SDK major are left out.
            if (refPath.IsNullOrEmpty())
                continue;

            references = references.Concat([refPath]);
        }

        // Passing the packs folder as the filter and false as the last argument makes
        // PopulateDependencies read files from disk and take versions from path segments.
        await PopulateDependencies(result, refDirectoryPath, references, false);
    }

    private static string GetResourceFolder(DotNetPlatform dotNetPlatform)
    {
        // Core 3.0 and 3.1 share 'net3', and Standard 2.0 and 2.1 share 'netstandard', so each
        // pair reads the same resource lists.
        return (dotNetPlatform switch
        {
            DotNetPlatform.Net90 => "net9",
            DotNetPlatform.Net80 => "net8",
            DotNetPlatform.Net70 => "net7",
            DotNetPlatform.Net60 => "net6",
            DotNetPlatform.Net50 => "net5",
            DotNetPlatform.NetCoreApp30 => "net3",
            DotNetPlatform.NetCoreApp31 => "net3",
            DotNetPlatform.NetStandard20 => "netstandard",
            DotNetPlatform.NetStandard21 => "netstandard",
            _ => string.Empty,
        }).ToLower();
    }

    private string GetFrameworkListXmlPath(
        IEnumerable<string> versionsDirectories,
        string refDirectoryPath,
        string dotNetVersion)
    {
        var versionDirectory = GetVersionDirectory(versionsDirectories, refDirectoryPath, dotNetVersion);
        if (versionDirectory.IsNullOrEmpty())
        {
            return null;
        }

        return _fileSystem.Path.Combine(versionDirectory, "data", "FrameworkList.xml");
    }

    private string GetVersionDirectory(
        IEnumerable<string> versionsDirectories,
        string refDirectoryPath,
        string dotNetVersion)
    {
        if (!versionsDirectories.Any())
        {
            return null;
        }
        
        // An SDK version that SemanticVersion can't parse skips this pack entirely.
        if (!SemanticVersion.TryParse(dotNetVersion, out var dotNetSemanticVersion))
        {
            return null;
        }

        // With one folder, it is used only when its major equals the SDK major; e.g. SDK '8.0.100'
        // accepts folder '8.0.11' but rejects '6.0.5'.
        if (versionsDirectories.Count() == 1)
        {
            var directory = versionsDirectories.First();
            if (!SemanticVersion.TryParse(_fileSystem.Path.GetFileName(directory), out var packSemanticVersion))
            {
                return null;
            }

            if (packSemanticVersion.Major != dotNetSemanticVersion.Major)
            {
                return null;
            }

            return _fileSystem.Path.Combine(refDirectoryPath, directory);
        }

        // The zero version is a sentinel: it survives only if no folder shares the SDK major, and
        // that case returns null.
        var zeroSemanticVersion = new SemanticVersion(0, 0, 0);
        var biggestDirectorySemanticVersion = zeroSemanticVersion;

        foreach (var directory in versionsDirectories)
        {
            if (!SemanticVersion.TryParse(_fileSystem.Path.GetFileName(directory), out var semanticVersion))
            {
                // A single folder name that isn't a semantic version abandons the whole pack, not
                // just that folder.
                return null;
            }
            
            biggestDirectorySemanticVersion = GetPacksDotNetVersion(semanticVersion, biggestDirectorySemanticVersion, dotNetSemanticVersion);
        }

        if (biggestDirectorySemanticVersion.Equals(zeroSemanticVersion))
        {
            return null;
        }

        // The path is rebuilt from the version's string form rather than from the folder name
        // found on disk.
        return _fileSystem.Path.Combine(refDirectoryPath, biggestDirectorySemanticVersion.ToString());
    }

    /// <summary>
    /// Folds one candidate into the running maximum: candidates of another major are ignored, then
    /// minor is compared, then patch. E.g. with SDK 8.0.100 and folders 6.0.5, 8.0.1 and 8.0.11:
    /// 6.0.5 keeps 0.0.0, 8.0.1 beats that on patch, and 8.0.11 beats 8.0.1, giving 8.0.11. On a
    /// tie the candidate is returned.
    /// </summary>
    private static SemanticVersion GetPacksDotNetVersion(
        SemanticVersion currentSemanticVersion,
        SemanticVersion maxSemanticVersion,
        SemanticVersion dotNetSemanticVersion)
    {
        if (currentSemanticVersion.Major != dotNetSemanticVersion.Major)
        {
            return maxSemanticVersion;
        }

        if (currentSemanticVersion.Minor > maxSemanticVersion.Minor)
        {
            return currentSemanticVersion;
        }

        if (currentSemanticVersion.Minor < maxSemanticVersion.Minor)
        {
            return maxSemanticVersion;
        }

        if (currentSemanticVersion.Patch > maxSemanticVersion.Patch)
        {
            return currentSemanticVersion;
        }
        
        if (currentSemanticVersion.Patch < maxSemanticVersion.Patch)
        {
            return maxSemanticVersion;
        }

        return currentSemanticVersion;
    }

    private async Task PopulateDependencies(
        Dictionary<string, string> result,
        string resourcesFolder,
        IEnumerable<string> resourceNames,
        bool useResources = true)
    {
        foreach (var resourceName in resourceNames)
        {
            // Substring filter: in resource mode, only names containing the platform fragment
            // pass; in pack mode, the full paths are checked against the packs folder.
            if (!resourceName.Contains(resourcesFolder))
                continue;
            
            // Extract the embedded assembly xml file.
            var fileContent = useResources
                ? await GetResourceContent(resourceName)
                : await GetFileContent(resourceName);
            // In pack mode a missing file yields null content and is skipped without logging.
            if (fileContent.IsNullOrEmpty())
                continue;

            var references = GetFileElements(fileContent);
            if (references.IsNullOrEmpty())
            {
                _logger.Info($"No package references found in resource file {resourceName}.");
                continue;
            }

            // A list whose name yields no parsable version contributes nothing, even if it has
            // File entries.
            var frameworkVersion = TryGetVersionFromResource(resourceName, useResources, out var version)
                ? version
                : null;

            if (!string.IsNullOrWhiteSpace(frameworkVersion))
            {
                TryAddFrameworkDependencies(result, references, frameworkVersion);
            }
        }
    }

    private bool TryGetVersionFromResource(string resourceName, bool useResources, out string version)
    {
        if (useResources)
        {
            // Resource names are dotted, so the last three dot segments before the extension form
            // the version; e.g. 'X.Resources.net8.List.8.0.1.xml' gives '8.0.1'. Fewer than four
            // segments gives null.
            var substrings = _fileSystem.Path.GetFileNameWithoutExtension(resourceName).Split('.');

            version = substrings.Length > 3
                ? string.Join('.', substrings[^3..])
                : null;
        }
        else
        {
            // Pack paths end in <version>/data/FrameworkList.xml, so the third segment from the
            // end is the version folder; e.g. '/p/Ref/8.0.11/data/FrameworkList.xml' gives
            // '8.0.11'.
            var substrings = resourceName.Split(_fileSystem.Path.DirectorySeparatorChar);

            version = substrings.Length > 2
                ? substrings[^3]
                : null;
        }

        // Version.TryParse rejects null and single-number strings, so both branches report failure
        // when no usable version is found.
        return Version.TryParse(version, out _);
    }

    private async Task<string> GetResourceContent(string resourceName)
    {
        await using var resourceFile = _namespaceProvider.OpenResourceStream(resourceName);
        using var reader = new StreamReader(resourceFile);
        return await reader.ReadToEndAsync();
    }

    private async Task<string> GetFileContent(string resourceName)
    {
        if (!_fileSystem.File.Exists(resourceName))
            return null;
        
        await using var resourceFile = _fileSystem.File.OpenRead(resourceName);
        using var reader = new StreamReader(resourceFile);
        return await reader.ReadToEndAsync();
    }

    private static IEnumerable<XElement> GetFileElements(string fileContent)
    {
        // Expects a FileList root; any other root gives null, and the caller logs this and skips
        // the list. XDocument.Parse throws on malformed XML, which reaches the catch in
        // GetFrameworkDependencies and empties the whole map.
        var element = XDocument.Parse(fileContent).Element("FileList");
        return element?.Elements("File");
    }

    private void TryAddFrameworkDependencies(Dictionary<string, string> result, IEnumerable<XElement> references, string frameworkVersion)
    {
        foreach (var reference in references)
        {
            var name = GetAttribute(reference, "AssemblyName");

            // References without an AssemblyName attribute come back as empty strings and are
            // skipped.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(frameworkVersion))
                continue;

            // Can't just use TryAdd because it will replace a dependency with a bigger but lower version
            if (!result.TryAdd(name, frameworkVersion))
            {
                // Versions compare numerically, so an existing '8.0.10' stays over a new '8.0.2',
                // where string order would pick the opposite. An unparsable stored value leaves
                // previousVersion null, which compares lower than any parsed version, so it is
                // replaced.
                Version.TryParse(result[name], out var previousVersion);
                Version.TryParse(frameworkVersion, out var newVersion);


                if (previousVersion < newVersion)
                {
                    result[name] = frameworkVersion;
                }
                else
                {
                    _logger.Debug($"Package already added, this one will be ignored. Package name {name}");
                }
            }
        }
    }

    private string GetAttribute(XElement reference, string attributeName)
    {
        var attribute = reference.Attribute(attributeName);
        if (attribute is not null)
            return attribute.Value;

        _logger.Info($"Package reference does not have \"{attributeName}\" attribute.");
        // An empty string rather than null signals absence to TryAddFrameworkDependencies, after
        // an info log.
        return string.Empty;
    }
}
