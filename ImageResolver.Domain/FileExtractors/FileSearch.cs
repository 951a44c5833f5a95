using System.Text.RegularExpressions;

namespace ImageResolver.Domain.FileExtractors;

internal static class FileSearch
{
    private static readonly EnumerationOptions AllFolders = new() { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };

    /// <summary>Full paths of the files under <paramref name="baseDirectory"/> whose name passes <paramref name="isWanted"/>
    /// and whose path relative to it (or name) matches none of <paramref name="exclude"/>.</summary>
    public static List<string> Find(string baseDirectory, Func<string, bool> isWanted, List<Regex> exclude = null) =>
        Directory.EnumerateFiles(baseDirectory, "*", AllFolders)
                 .Where(path => isWanted(Path.GetFileName(path)))
                 .Where(path => exclude == null || !exclude.Any(pattern =>
                     pattern.IsMatch(Path.GetRelativePath(baseDirectory, path)) || pattern.IsMatch(Path.GetFileName(path))))
                 .OrderBy(path => path, StringComparer.Ordinal)
                 .ToList();
}
