/*
 * Removes characters the platform forbids in file names.
 */
using System.IO;
using System.Linq;

namespace ScaResolver.Utils;

public static class Sanitizers
{
    public static string SanitizeFileName(this string file)
    {
        // Strips every occurrence of each invalid character, so "a/b.txt" becomes "ab.txt".
        return Path.GetInvalidFileNameChars().Aggregate(file, (s, c) => s.Replace(c.ToString(), string.Empty));
    }
}
