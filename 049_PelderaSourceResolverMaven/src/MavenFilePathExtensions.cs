/*
 * Orders pom.xml paths shallowest first by counting their directory segments, which keeps the
 * original order among paths of equal depth.
 */
using Peldera.Infra;

namespace Peldera.SourceResolver.Maven;

internal static class MavenFilePathExtensions
{
    public static string[] OrderByPathHierarchy(this IEnumerable<string> pomFilePaths)
    {
        Ensure.That(nameof(pomFilePaths), pomFilePaths.All(x => x.Contains("pom.xml", StringComparison.CurrentCultureIgnoreCase)));

        // For example, "a/b/pom.xml" (three segments) comes after "pom.xml" (one segment).
        var paths = pomFilePaths
            .GroupBy(inputItem => inputItem.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).Length)
            .OrderBy(x => x.Key)
            .SelectMany(x => x);

        return paths.ToArray();
    }
}
