/*
 * Rebuilds a Go module's requirements when the normal graph cannot be produced. It extracts
 * require entries from the original go.mod text and writes the manifest back with every require
 * directive removed. It then runs go get for each entry, one after another, so that go rewrites
 * the requirements from what it can actually fetch. An entry is skipped if its name or version has
 * characters outside a narrow set, and a failed install is only logged. The caller must restore
 * the original file afterwards, as GraphGeneratorService does in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.GoModules.CommandExecutor;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Microsoft.VisualBasic;
using Path = System.IO.Path;

namespace Peldera.SourceResolver.GoModules.GraphGenerator;

public sealed class GoModulesFallbackService : IGoModulesFallbackService
{
    /// <summary>
    /// Allows only letters, digits and . _ ~ / + -, so no spaces or shell-significant characters
    /// reach the go get command text.
    /// </summary>
    private static readonly Regex SafeArgumentRegex = new(@"^[A-Za-z0-9._~/+\-]*$");

    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;
    private readonly IGoModulesCommandExecutor _goModulesCommandExecutor;

    public GoModulesFallbackService(
        IGoModulesCommandExecutor goModulesCommandExecutor,
        IFileSystem fileSystem,
        IExtendedLogger logger)
    {
        _logger = logger;
        _fileSystem = fileSystem;
        _goModulesCommandExecutor = goModulesCommandExecutor;
    }

    public async Task ApplyFallbackSystem(string manifestFilePath, string originalFileContent)
    {
        // go get runs in the manifest's own directory, so it edits that go.mod.
        var workdir = Path.GetDirectoryName(manifestFilePath);
        var dependencies = GetDependencies(originalFileContent);
        // The file is stripped before any install, so installs start from a manifest with no
        // requirements and each go get adds back only what succeeds.
        CleanDependenciesFromFile(manifestFilePath, originalFileContent);

        foreach (var dependency in dependencies)
        {
            // Splits on a single space: "mod/x v1.2.0 // indirect" gives name "mod/x" and version
            // "v1.2.0", and the trailing comment tokens are ignored.
            var dependencyInfo = dependency.Split(Strings.Space(1), StringSplitOptions.None);
            var name = dependencyInfo.ElementAtOrDefault(0)?.Trim() ?? string.Empty;
            var version = dependencyInfo.ElementAtOrDefault(1)?.Trim() ?? string.Empty;

            if (!SafeArgumentRegex.IsMatch(name) || !SafeArgumentRegex.IsMatch(version))
            {
                this._logger.Info("Skipped go dependency with unexpected characters in its name or version");
                continue;
            }

            var result = await _goModulesCommandExecutor.InstallDependency(workdir, name, version);

            if (result.ExitCode != 0)
            {
                this._logger.Info($"Failed to install go dependency. Dependency name: {name}; Dependency version: {version}");
            }
        }
    }

    private static IEnumerable<string> GetDependencies(string originalFileContent)
    {
        var dependencies = new List<string>();

        // Grouped entries are collected before single-line ones, and that order is the install
        // order.
        GetDependenciesFromRequiredGroups(originalFileContent, dependencies);
        GetDependenciesFromRequiredLines(originalFileContent, dependencies);

        return dependencies;
    }

    private static void GetDependenciesFromRequiredLines(string originalFileContent, ICollection<string> dependencies)
    {
        // Captures the text after "require" up to a newline or "(": "require mod/x v1.0.0" yields
        // "mod/x v1.0.0", while "require (" yields only a space, which trims to empty and is
        // dropped.
        var matches = Regex.Matches(originalFileContent, @"require(?<dependencies>[^\n\(]*)");

        foreach (Match match in matches)
        {
            if (match.Groups.TryGetValue("dependencies", out var dependenciesGroup))
            {
                var dependency = dependenciesGroup.Value.Trim();

                if (!string.IsNullOrEmpty(dependency))
                {
                    dependencies.Add(dependency);
                }
            }
        }
    }

    private static void GetDependenciesFromRequiredGroups(string originalFileContent, ICollection<string> dependencies)
    {
        // Captures everything between "require (" and the next ")"; the block is assumed to
        // contain no ")" of its own.
        var matches = Regex.Matches(originalFileContent, @"require\s*\((?<dependencies>[^\)]*)\)");

        foreach (Match match in matches)
        {
            if (match.Groups.TryGetValue("dependencies", out var dependenciesGroup))
            {
                // Matches each line of the block, plus empty matches between lines; trimming turns
                // those, and blank lines, into empty strings that are skipped.
                var matchesInGroup = Regex.Matches(dependenciesGroup.Value, @"[^\n]*");

                foreach (Match matchInGroup in matchesInGroup)
                {
                    var dependency = matchInGroup.Value.Trim();

                    if (!string.IsNullOrEmpty(dependency))
                    {
                        dependencies.Add(dependency);
                    }
                }
            }
        }
    }

    private void CleanDependenciesFromFile(string manifestFilePath, string originalFileContent)
    {
        // Blocks must be removed first: the single-line pattern stops at "(", so running it first
        // would remove only "require " and leave the block's lines and ")" behind.
        var fileContent = Regex.Replace(originalFileContent, @"require\s*\([^\)]*\)", string.Empty);
        fileContent = Regex.Replace(fileContent, @"require[^\n\(]*", string.Empty);

        _fileSystem.WriteFile(manifestFilePath, fileContent);
    }
}
