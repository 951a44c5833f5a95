using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.Infra;

namespace Peldera.SourceResolver.Maven;

/// <summary>
/// Extensions for maven file paths
/// </summary>
internal static class MavenFilePathExtensions
{
    /// <summary>
    /// Order files using path hierarchy, lower level items first
    /// </summary>
    public static string[] OrderByPathHierarchy(this IEnumerable<string> pomFilePaths)
    {
        Ensure.That(nameof(pomFilePaths), pomFilePaths.All(x => x.Contains("pom.xml", System.StringComparison.CurrentCultureIgnoreCase)));
        return pomFilePaths
            .GroupBy(inputItem => inputItem.Split(Path.DirectorySeparatorChar, System.StringSplitOptions.RemoveEmptyEntries).Length)
            .OrderBy(x => x.Key)
            .SelectMany(x => x)
            .ToArray();
    }
}
