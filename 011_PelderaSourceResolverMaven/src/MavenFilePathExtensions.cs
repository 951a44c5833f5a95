/*
 * Sorts pom.xml paths by directory depth, shallowest first, after asserting that every path
 * contains pom.xml in any letter case.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.Infra;

namespace Peldera.SourceResolver.Maven;

[ExcludeFromCodeCoverage]
internal static class MavenFilePathExtensions
{
    public static string[] OrderByPathHierarchy(this IEnumerable<string> pomFilePaths)
    {
        Ensure.That(
            nameof(pomFilePaths),
            pomFilePaths.All(x => x.Contains("pom.xml", StringComparison.CurrentCultureIgnoreCase)));

        return pomFilePaths.GroupBy(inputItem =>
                inputItem.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).Length)
            .OrderBy(x => x.Key)
            .SelectMany(x => x)
            .ToArray();
    }
}
