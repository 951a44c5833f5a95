/*
 * Fallback for a go.mod that cannot be resolved as written. It extracts every require entry,
 * rewrites the manifest with all require directives removed, then re-adds each module one at a
 * time with "go get name@version" in the manifest's directory. Entries whose name or version
 * contain characters outside a narrow set are skipped. A failed install is logged and does not
 * stop the loop. The original content is passed in by the graph generator, which writes it back
 * afterwards.
 */
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.GoModules.CommandExecutor;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Microsoft.VisualBasic;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Peldera.SourceResolver.GoModules.GraphGenerator
{
    public sealed class GoModulesFallbackService : IGoModulesFallbackService
    {
        /// <summary>
        /// Anchored at both ends and limited to letters, digits and . _ ~ / + -, so spaces, quotes
        /// and semicolons in a non-empty value fail the match.
        /// </summary>
        private static readonly Regex SafeArgumentRegex = new Regex(@"^[A-Za-z0-9._~/+\-]+$");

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
            var workdir = Path.GetDirectoryName(manifestFilePath);
            var dependencies = GetDependencies(originalFileContent);
            
            // The manifest is rewritten before any install, so each go get starts from a go.mod
            // with no require directives and adds its own entry.
            CleanDependenciesFromFile(manifestFilePath, originalFileContent);

            foreach (var dependency in dependencies)
            {
                // Splits on a single space: "github.com/pkg/errors v0.9.1 // indirect" gives name
                // "github.com/pkg/errors" and version "v0.9.1"; later parts such as the comment
                // are ignored.
                var dependencySplit = dependency.Split(Strings.Space(1));
                var name = dependencySplit.ElementAtOrDefault(0)?.Trim() ?? string.Empty;
                var version = dependencySplit.ElementAtOrDefault(1)?.Trim() ?? string.Empty;
                if (!IsSafeCommandArgument(name) || !IsSafeCommandArgument(version))
                {
                    _logger.Info("Skipped go dependency with unsupported characters");
                    continue;
                }
                var result = await _goModulesCommandExecutor.InstallDependency(workdir!, name, version);
                if (result.ExitCode != 0)
                {
                    _logger.Info($"Failed to install go dependency. Dependency name: {name}; Dependency version: {version}");
                }
            }
        }

        private static bool IsSafeCommandArgument(string value)
        {
            // Empty values pass, so a line with a name but no version still goes on to the install
            // call.
            return string.IsNullOrEmpty(value) || SafeArgumentRegex.IsMatch(value);
        }

        private static IEnumerable<string> GetDependencies(string originalFileContent)
        {
            var dependencies = new List<string>();
            // Grouped blocks are read first, so block entries are installed before single-line
            // ones.
            GetDependenciesFromRequiredGroups(originalFileContent, dependencies);
            GetDependenciesFromRequiredLines(originalFileContent, dependencies);
            return dependencies;
        }
        
        private static void GetDependenciesFromRequiredLines(
            string originalFileContent,
            ICollection<string> dependencies)
        {
            // Matches "require" followed by text up to a newline or "(". So "require foo v1.0.0"
            // yields "foo v1.0.0", while a "require (" header yields only whitespace and is
            // dropped by the empty check.
            var matches = Regex.Matches(originalFileContent, "require(?<dependencies>[^\n\\(]*)");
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

        private static void GetDependenciesFromRequiredGroups(
            string originalFileContent,
            ICollection<string> dependencies)
        {
            // Captures everything between "require (" and the first closing parenthesis; the body
            // is then split into lines, trimmed, and blank lines skipped.
            var matches = Regex.Matches(originalFileContent, "require\\s*\\((?<dependencies>[^\\)]*)\\)");
            foreach (Match match in matches)
            {
                if (!match.Groups.TryGetValue("dependencies", out var group))
                {
                    continue;
                }
                var dependenciesMatches = Regex.Matches(group.Value, "[^\n]*");
                foreach (Match dependenciesMatch in dependenciesMatches)
                {
                    var line = dependenciesMatch.Value.Trim();
                    if (!string.IsNullOrEmpty(line))
                    {
                        dependencies.Add(line);
                    }
                }
            }
        }
        
        private void CleanDependenciesFromFile(string manifestFilePath, string originalFileContent)
        {
            // Block removal runs first: the single-line pattern alone would strip only "require "
            // from a "require (" header and leave the parenthesised body in the file.
            var cleanFileContent = Regex.Replace(originalFileContent, @"require\s*\([^\)]*\)", "");
            cleanFileContent = Regex.Replace(cleanFileContent, "require[^\n\\(]*", "");

            _fileSystem.WriteFile(manifestFilePath, cleanFileContent);
        }
    }
}
