using System.Text.RegularExpressions;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;

namespace Peldera.SourceResolver.PackageManagersDomain;

public static class PathUtil
{
    private static readonly Regex PathSpecialCharacters =
        new Regex(@"[()\[\]{}!$&()=`^,;"" '|<>*?#~]", RegexOptions.Compiled);

    private static readonly Regex PathDelimiters =
        new Regex(@"[\\/]", RegexOptions.Compiled);

    private static readonly string DirectorySeparatorString = System.IO.Path.DirectorySeparatorChar.ToString();


    public static string SanitizeFilePath(IOperatingSystemProvider operatingSystemProvider, string filePath)
    {
        // return the path as-is if it has no special chars
        if (string.IsNullOrEmpty(filePath) || !PathSpecialCharacters.IsMatch(filePath))
        {
            return filePath;
        }

        // if the OS is not Windows, escape special characters
        if (!operatingSystemProvider.IsWindows())
        {
            return PathSpecialCharacters.Replace(filePath, m => "\\" + m.Value);
        }

        // if the OS is Windows, surround by quotes
        return $"\"{filePath}\"";
    }
    
    
    /// <summary>
    /// Tests whether basePath ends with trailingPath, treating '\' and '/' alike and ignoring case.
    /// A leading separator in trailingPath makes the match start at a path segment boundary,
    /// e.g. "/yarn/cache" matches "a/b/yarn/cache" but not "a/b/myyarn/cache".
    /// </summary>
    public static bool EndsWith(string basePath, string trailingPath)
    {
        var normalizedBase = NormalizePath(basePath);
        var normalizedTrailing = NormalizePath(trailingPath);

        return normalizedBase.EndsWith(normalizedTrailing, StringComparison.InvariantCultureIgnoreCase);
    }

    private static string NormalizePath(string path)
    {
        return PathDelimiters.Replace(path, DirectorySeparatorString);
    }
}
