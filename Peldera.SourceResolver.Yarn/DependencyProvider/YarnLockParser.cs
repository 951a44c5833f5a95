/*
 * Reads a Yarn v1 lockfile line by line into a dictionary of entries keyed by their header line.
 * ParseFile groups rows into blocks, each made of an unindented header followed by indented rows.
 * ParsePackageString turns each block into an entry and calls ParseDependencies for the
 * four-space-indented child lists. ValidateFile checks the two header lines that ParseFile skips
 * without checking.
 */
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Yarn.DependencyProvider;

/// <inheritdoc />
public sealed class YarnLockParser : IYarnLockParser
{
    /// <summary>
    /// Turns a child row such as `    lodash "^4.17.0"` into "lodash@^4.17.0", the form used by
    /// specifiers in entry keys; quotes around either part are optional.
    /// </summary>
    private const string PackageVersionChildPattern = "^    \"?(?<package>[^\"]*)\"? \"?(?<version>[^\"]*)\"?$";
    private const string PackageVersionChildReplacePattern = "${package}@${version}";

    /// <inheritdoc />
    public bool ValidateFile(string lockFilePath)
    {
        using var streamReader = new StreamReader(lockFilePath);
        // The first line's content is ignored; the file fails only when it has fewer than two
        // lines or its second line is not the exact v1 marker.
        var initLine = streamReader.ReadLine(); // skip first lock line
        if (initLine == null)
        {
            return false;
        }

        var commentLine = streamReader.ReadLine();
        if (commentLine == null || !commentLine.Equals("# yarn lockfile v1"))
        {
            return false;
        }

        return true;
    }

    /// <inheritdoc />
    public Dictionary<string, YarnPackageLockDependency> ParseFile(string lockFilePath)
    {
        using var streamReader = new StreamReader(lockFilePath);
        // Both header lines are skipped without the check ValidateFile makes.
        streamReader.ReadLine(); // skip first lock line
        streamReader.ReadLine(); // skip comment line
        Dictionary<string, YarnPackageLockDependency> result = new();
        List<string> preparedPackageRows = new();
        while (streamReader.ReadLine() is { } packageRow)
        {
            // A blank line closes the current block; consecutive blank lines find no rows and do
            // nothing.
            if (packageRow == string.Empty)
            {
                if (preparedPackageRows.Count > 0)
                {
                    ParsePackageString(preparedPackageRows, result);
                }

                preparedPackageRows.Clear();
                continue;
            }

            // An unindented row that follows collected rows starts a new entry even without a
            // blank line between them.
            if (preparedPackageRows.Count > 0 && !packageRow.StartsWith(" "))
            {
                ParsePackageString(preparedPackageRows, result);
                preparedPackageRows.Clear();
                preparedPackageRows.Add(packageRow);
                continue;
            }

            preparedPackageRows.Add(packageRow);
        }

        // Flushes the last block when the file does not end with a blank line.
        if (preparedPackageRows.Any())
        {
            ParsePackageString(preparedPackageRows, result);
        }

        return result;
    }

    private static void ParsePackageString(IList<string> packageRows, IDictionary<string, YarnPackageLockDependency> dependencies)
    {
        var dependency = new YarnPackageLockDependency();
        // Quotes and the trailing colon are removed, e.g. `"a@^1.0.0", "a@^1.2.0":` becomes
        // "a@^1.0.0, a@^1.2.0"; a later block with the same key overwrites the earlier entry.
        var packageKey = packageRows[0]
            .Replace("\"", "")
            .TrimEnd(':');

        for (var rowIndex = 1; rowIndex < packageRows.Count; rowIndex++)
        {
            var row = packageRows[rowIndex].Replace("\"", "");
            if (row.StartsWith("  version"))
            {
                // The value is the last space-separated token, with its quotes already stripped.
                dependency.Version = row.Split(" ").Last();
                continue;
            }

            if (row.StartsWith("  resolved"))
            {
                dependency.Resolved = row.Split(" ").Last();
                continue;
            }

            if (row.StartsWith("  integrity"))
            {
                dependency.Integrity = row.Split(" ").Last();
                continue;
            }

            if (row.StartsWith("  dependencies:"))
            {
                // Child rows are parsed from the original rows with their quotes intact, and
                // rowIndex then skips as many rows as were collected so they are not read again as
                // fields.
                var subArr = packageRows.Skip(rowIndex + 1).ToList();
                dependency.Dependencies = ParseDependencies(subArr);
                if (dependency.Dependencies != null)
                {
                    rowIndex += dependency.Dependencies.Count;
                }

                continue;
            }

            if (row.StartsWith("  optionalDependencies:"))
            {
                var subArr = packageRows.Skip(rowIndex + 1).ToList();
                dependency.OptionalDependencies = ParseDependencies(subArr);
                if (dependency.OptionalDependencies != null)
                {
                    rowIndex += dependency.OptionalDependencies.Count;
                }

                continue;
            }
        }

        dependencies[packageKey] = dependency;
    }

    private static List<string> ParseDependencies(IList<string> packageRows)
    {
        var dependencies = new List<string>();
        foreach (var dependencyRow in packageRows)
        {
            // The list ends at the first row not indented by four spaces, such as the next
            // two-space field.
            if (!dependencyRow.StartsWith("    "))
            {
                return dependencies;
            }

            // A row the pattern does not match is kept unchanged apart from trimming.
            dependencies.Add(Regex
                .Replace(dependencyRow, PackageVersionChildPattern, PackageVersionChildReplacePattern, RegexOptions.Compiled)
                .Trim());
        }

        return dependencies;
    }
}
