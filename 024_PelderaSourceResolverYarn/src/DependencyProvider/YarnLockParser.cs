/*
 * Reads a yarn v1 lock file line by line, gathers the lines of each entry into a block and turns
 * each block into a YarnPackageLockDependency keyed by its header. A block ends at a blank line,
 * at an unindented line or at the end of the file. Field lines are recognised by a two-space
 * indent and nested dependency lists by a four-space indent, and each listed dependency is
 * rewritten to name@range form.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Yarn.DependencyProvider;

public sealed class YarnLockParser : IYarnLockParser
{
    private const string PackageVersionChildPattern = "^    \"?(?<package>[^\"]*)\"? \"(?<version>.*)\"$";
    private const string PackageVersionChildReplacePattern = "${package}@${version}";

    public bool ValidateFile(string lockFilePath)
    {
        using var file = new StreamReader(lockFilePath);
        // A file with fewer than two lines is rejected; only the second line is compared, so the
        // first line may hold anything.
        if (file.ReadLine() == null)
        {
            return false;
        }

        if (file.ReadLine() is not { } classReader)
        {
            return false;
        }

        if (!classReader.Equals("# yarn lockfile v1"))
        {
            return false;
        }

        return true;
    }

    public Dictionary<string, YarnPackageLockDependency> ParseFile(string lockFilePath)
    {
        using var file = new StreamReader(lockFilePath);
        // The two header lines are read and discarded before entries are collected.
        file.ReadLine();
        string? line = file.ReadLine();
        var dependencies = new Dictionary<string, YarnPackageLockDependency>();
        var packageRows = new List<string>();

        while ((line = file.ReadLine()) != null)
        {
            if (line == string.Empty)
            {
                if (packageRows.Count > 0)
                {
                    ParsePackageString(packageRows, dependencies);
                }

                packageRows.Clear();
                continue;
            }

            // An unindented line while a block is open closes that block.
            if (packageRows.Count > 0 && !line.StartsWith(" "))
            {
                ParsePackageString(packageRows, dependencies);
                packageRows.Clear();
                continue;
            }

            packageRows.Add(line);
        }

        if (packageRows.Any())
        {
            ParsePackageString(packageRows, dependencies);
        }

        return dependencies;
    }

    private static void ParsePackageString(IList<string> packageRows, IDictionary<string, YarnPackageLockDependency> dependencies)
    {
        var dependency = new YarnPackageLockDependency();
        // A header line "a@^1.0.0", "a@^1.1.0": loses its quotes and final colon, giving the key
        // a@^1.0.0, a@^1.1.0.
        string key = packageRows[0].Replace("\"", "").TrimEnd(':');
        for (int i = 1; i < packageRows.Count; i++)
        {
            string dependencyMetadata = packageRows[i].Replace("\"", "");
            if (dependencyMetadata.StartsWith("  version"))
            {
                // The value is the last space-separated token, so version "1.2.3" gives 1.2.3 once
                // the quotes are stripped.
                dependency.Version = dependencyMetadata.Split(" ").Last();
            }
            else if (dependencyMetadata.StartsWith("  resolved"))
            {
                dependency.Resolved = dependencyMetadata.Split(" ").Last();
            }
            else if (dependencyMetadata.StartsWith("  integrity"))
            {
                dependency.Integrity = dependencyMetadata.Split(" ").Last();
            }
            else if (dependencyMetadata.StartsWith("  dependencies:"))
            {
                var parsedRows = packageRows.Skip(i + 1).ToList();
                dependency.Dependencies = ParseDependencies(parsedRows);
                if (dependency.Dependencies != null)
                {
                    // Skipping the consumed rows keeps the nested lines from being tested again as
                    // fields of the entry.
                    i += dependency.Dependencies.Count;
                }
            }
            else if (dependencyMetadata.StartsWith("  optionalDependencies:"))
            {
                var parsedRows = packageRows.Skip(i + 1).ToList();
                dependency.OptionalDependencies = ParseDependencies(parsedRows);
                if (dependency.OptionalDependencies != null)
                {
                    i += dependency.OptionalDependencies.Count;
                }
            }
        }

        // A repeated header overwrites the earlier entry.
        dependencies[key] = dependency;
    }

    private static List<string> ParseDependencies(IList<string> packageRows)
    {
        var dependencies = new List<string>();
        foreach (string dependency in packageRows)
        {
            // The list ends at the first row without a four-space indent, which is the next field
            // of the entry.
            if (!dependency.StartsWith("    "))
            {
                return dependencies;
            }

            // The pattern turns     lodash "^4.17.21" into lodash@^4.17.21 and     "@x/y" "^1.0.0"
            // into @x/y@^1.0.0; a row that the pattern does not match is kept as its trimmed text.
            dependencies.Add(Regex.Replace(dependency, PackageVersionChildPattern, PackageVersionChildReplacePattern, RegexOptions.Compiled).Trim());
        }

        return dependencies;
    }
}
