/*
 * Supports the fallback graph path by rebuilding a manifest's requirements one module at a time.
 * It collects the require entries from the original text, first from parenthesised blocks and then
 * from single-line statements. It then rewrites the manifest with all require directives removed
 * and runs go get for each collected name and version in the manifest's directory. Entries that
 * fail the argument pattern are skipped and failed installs are only logged, so one bad module
 * does not stop the rest. Writing the original manifest back is left to the caller.
 */
using System.IO.Abstractions;
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.GoModules.CommandExecutor;
using Peldera.SourceResolver.Infrastructure.FileSystem;

namespace Peldera.SourceResolver.GoModules.GraphGenerator;

public sealed class GoModulesFallbackService(
    IGoModulesCommandExecutor goModulesCommandExecutor,
    IFileSystem fileSystem,
    IExtendedLogger logger) : IGoModulesFallbackService
{
    /// <summary>
    /// Accepts only letters, digits and . _ ~ / + -, with no leading hyphen, so a name or version
    /// cannot be read as a go option. An empty string still matches.
    /// </summary>
    private static readonly Regex SafeCommandArgumentRegex = new("^(?!-)[A-Za-z0-9._~/+\\-]*$", RegexOptions.Compiled);

    private readonly IExtendedLogger _logger = logger;
    private readonly IFileSystem _fileSystem = fileSystem;
    private readonly IGoModulesCommandExecutor _goModulesCommandExecutor = goModulesCommandExecutor;

    public async Task ApplyFallbackSystem(string manifestFilePath, string originalFileContent)
    {
        var workdir = _fileSystem.Path.GetDirectoryName(manifestFilePath);
        // Entries are collected before the file is rewritten, because the rewrite removes the text
        // they come from.
        var dependencies = GetDependencies(originalFileContent);
        CleanDependenciesFromFile(manifestFilePath, originalFileContent);
        
        foreach (var dependency in dependencies)
        {
            // An entry such as "example.com/a v1.2.3 // indirect" splits so that the first token
            // is the name and the second the version; anything after that is ignored.
            var values = dependency.Split(' ');

            var name = values.ElementAtOrDefault(0)?.Trim() ?? string.Empty;
            
            var version = values.ElementAtOrDefault(1)?.Trim() ?? string.Empty;

            if (!SafeCommandArgumentRegex.IsMatch(name) || !SafeCommandArgumentRegex.IsMatch(version))
            {
                _logger.Info($"Skipping go dependency with unsupported characters. Dependency name: {name}; Dependency version: {version}");
                continue;
            }

            var result = await _goModulesCommandExecutor.InstallDependency(workdir, name, version);
            if (result.ExitCode != 0)
            {
                _logger.Info($"Failed to install go dependency. Dependency name: {name}; Dependency version: {version}");
            }
        }
    }

    private static IEnumerable<string> GetDependencies(string originalFileContent)
    {
         List<string> dependencies = [];
         GetDependenciesFromRequiredGroups(originalFileContent, dependencies);
         GetDependenciesFromRequiredLines(originalFileContent, dependencies);
         return dependencies;
    }

    private static void GetDependenciesFromRequiredLines(string originalFileContent, ICollection<string> dependencies)
    {
        // Matches "require" up to the end of the line or an opening parenthesis. For "require ("
        // the capture is only whitespace, which is dropped after trimming, so block headers add
        // nothing here.
        const string pattern = "require(?<dependencies>[^\n\\(]*)";
        var matches = Regex.Matches(originalFileContent, pattern);
        foreach (Match match in matches)
        {
            if (match.Groups.TryGetValue("dependencies", out var group))
            {
                var value = group.Value.Trim();
                if (!string.IsNullOrEmpty(value))
                {
                    dependencies.Add(value);
                }
            }
        }
    }

    private static void GetDependenciesFromRequiredGroups(string originalFileContent, ICollection<string> dependencies)
    {
        // Captures everything up to the first closing parenthesis after "require (", so each block
        // yields its inner lines.
        const string pattern = "require\\s*\\((?<dependencies>[^\\)]*)\\)";
        var matches = Regex.Matches(originalFileContent, pattern);
        foreach (Match match in matches)
        {
            if (match.Groups.TryGetValue("dependencies", out var group))
            {
                // Splits the block into lines. Trimming removes indentation and carriage returns,
                // and blank lines are skipped.
                var dependenciesContent = Regex.Matches(group.Value, "[^\n]*");
                foreach (Match dependency in dependenciesContent)
                {
                    var value = dependency.Value.Trim();
                    if (!string.IsNullOrEmpty(value))
                    {
                        dependencies.Add(value);
                    }
                }
            }
        }
    }

    private void CleanDependenciesFromFile(string manifestFilePath, string originalFileContent)
    {
        // Blocks must be removed before single lines. The single-line pattern stops at the
        // parenthesis, so running it first would strip only "require " and leave the block's
        // parenthesised body behind.
        var updatedContent = Regex.Replace(originalFileContent, "require\\s*\\([^\\)]*\\)", string.Empty);
        updatedContent = Regex.Replace(updatedContent, "require[^\n\\(]*", string.Empty);
        _fileSystem.WriteFile(manifestFilePath, updatedContent);
    }
}
