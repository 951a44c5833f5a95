/*
 * Creates placeholder Ivy modules in the user's local Ivy repository for dependencies that sbt
 * failed to download, and deletes them afterwards. GenerateFallbackFiles pulls module coordinates
 * out of sbt output and fills an embedded ivy.xml template with them. It writes that file, plus an
 * embedded jar, under .ivy2/local/organisation/module/revision and returns each revision folder it
 * kept. RemoveFallbackFiles takes those folders back and deletes beneath them, logging failures
 * instead of throwing. The resolver calls the two as a pair around its retry.
 */
using Peldera.Logging.Abstractions.Extensions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.EmbeddedResources;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Sbt.Services;

public sealed class SbtFallbackService : ISbtFallbackService
{
    // https://regex101.com/r/Uxn1lT/3
    private const string ErrorModuleNotFoundRegex = @"Error\s*downloading\s*(?<dep>[^\n]*)";

    // https://regex101.com/r/MNptr2/1
    private const string ErrorModuleDataRegex = @"(?<organisation>.*):(?<module>.*):(?<revision>.*)";

    // https://regex101.com/r/LdMLaT/2
    private const string WarnModuleNotFoundRegex = @"module\s*not\s*found:\s*(?<dep>[^\n]*)";

    // https://regex101.com/r/mZE8Mf/1
    private const string WarnModuleDataRegex = @"(?<organisation>.*)#(?<module>.*);(?<revision>.*)";
    private readonly IUserContext _userContext;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    public SbtFallbackService(IFileSystem fileSystem,
        IUserContextProvider userContextProvider,
        IExtendedLogger logger)
    {
        _fileSystem = fileSystem;
        _userContext = userContextProvider.GetUserContext();
        _logger = logger;
    }

    public IEnumerable<string> GenerateFallbackFiles(string commandOutput)
    {
        var failedModules = GetFailedModules(commandOutput);
        var ivyTemplate = ReadIvyDependencyTemplate();

        // ToList makes the folders get written once, here; a lazy sequence would write them again
        // when it is enumerated for removal.
        return failedModules.Select(failedModule => CreateDependencyFolder(failedModule, ivyTemplate))
            .Where(depFolder => depFolder != null)
            .ToList();
    }

    public void RemoveFallbackFiles(IEnumerable<string> depFolders)
    {
        foreach (var depFolder in depFolders)
        {
            try
            {
                _fileSystem.DeleteSubDirectories(depFolder, true);
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to delete directory {depFolder} due to an error", e);
            }
        }
    }

    private string CreateDependencyFolder(string failedModule, string ivyTemplate)
    {
        // The "org#module;rev" form is tried first, then "org:module:rev". "com.acme#util;1.2"
        // gives organisation com.acme, module util, revision 1.2. If neither form matches, all
        // three groups are empty strings.
        var match = Regex.Match(failedModule, WarnModuleDataRegex, RegexOptions.IgnoreCase | RegexOptions.Multiline);
        if (!match.Success)
        {
            match = Regex.Match(failedModule, ErrorModuleDataRegex, RegexOptions.IgnoreCase | RegexOptions.Multiline);
        }

        var module = match.Groups["module"].Value;
        var revision = match.Groups["revision"].Value;
        var organisation = match.Groups["organisation"].Value;

        // The template's @module, @revision and @organization markers are swapped for the parsed
        // values.
        var trueIvyData = ivyTemplate.Replace("@module", module);
        trueIvyData = trueIvyData.Replace("@revision", revision);
        trueIvyData = trueIvyData.Replace("@organization", organisation);

        // The revision folder is returned, not the organisation folder, so removal covers
        // only what is created here.
        var memberFolder = CreateDependencyFolder(organisation);
        var revisionFolder = Path.Combine(memberFolder, module, revision);
        // Each path must sit under the one above it, so something like an organisation of "../x"
        // returns null and nothing is written. Empty coordinates also fail, because the
        // organisation folder then equals the Ivy folder itself and is not strictly inside it.
        if (!IsInsideFolder(memberFolder, GetIvyLocalFolder()) ||
            !IsInsideFolder(revisionFolder, memberFolder) ||
            !IsInsideFolder(Path.Combine(revisionFolder, "jars", $"{module}.jar"), revisionFolder))
        {
            return null;
        }

        WriteDependencyXmlFile(revisionFolder, trueIvyData);
        WriteDependencyJarFile(revisionFolder, module);

        return revisionFolder;
    }

    private string CreateDependencyFolder(string organization)
    {
        return Path.Combine(GetIvyLocalFolder(), organization);
    }

    private string GetIvyLocalFolder()
    {
        return Path.Combine(_userContext.GetUserFilePath(), ".ivy2", "local");
    }

    private static bool IsInsideFolder(string path, string folder)
    {
        // The appended separator stops a sibling such as ".ivy2/local2" from counting as inside
        // ".ivy2/local"; the comparison is ordinal, so case differences count.
        var fullFolder = Path.GetFullPath(folder)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(fullFolder, StringComparison.Ordinal);
    }

    private IEnumerable<string> GetFailedModules(string commandOutput)
    {
        var matches = Regex.Matches(commandOutput, WarnModuleNotFoundRegex,
            RegexOptions.IgnoreCase | RegexOptions.Multiline);

        // The error-download form is used only when no warning lines are found at all.
        if (!matches.Any())
        {
            matches = Regex.Matches(commandOutput, ErrorModuleNotFoundRegex,
                RegexOptions.IgnoreCase | RegexOptions.Multiline);
        }

        // The set drops repeated module lines, so each module gets only one folder.
        var failedDeps = new HashSet<string>();
        foreach (Match match in matches)
        {
            var failedModule = match.Groups["dep"].Value.Trim();
            failedDeps.Add(failedModule);
        }

        return failedDeps;
    }

    private string ReadIvyDependencyTemplate()
    {
        using var resourceStream = new EmbeddedResourceKey<NamespaceProvider>("Resources.ivy.xml").OpenResourceStream();
        return _fileSystem.ReadStream(resourceStream);
    }

    private void WriteDependencyXmlFile(string fileDir, string fileContent)
    {
        try
        {
            var ivy2File = Path.Combine(fileDir, "ivys", "ivy.xml");
            _fileSystem.WriteFile(ivy2File, fileContent);
        }
        catch (Exception e)
        {
            // Write failures are only logged, so the folder is still returned and later removed.
            _logger.Error($"Failed to create dependency xml file {fileDir} due to an error", e);
        }
    }

    private void WriteDependencyJarFile(string fileDir, string module)
    {
        try
        {
            var jarFile = Path.Combine(fileDir, "jars", $"{module}.jar");

            using var resourceStream =
                new EmbeddedResourceKey<NamespaceProvider>("Resources.jar-file.jar").OpenResourceStream();
            _fileSystem.CopyTo(resourceStream, jarFile);
        }
        catch (Exception e)
        {
            _logger.Error($"Failed to create dependency jar file {fileDir} due to an error", e);
        }
    }
}
