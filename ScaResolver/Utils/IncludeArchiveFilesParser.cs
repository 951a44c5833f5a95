/*
 * Cleans a list of archive extensions into a duplicate-free lowercase set. Entries are trimmed and
 * lose their leading dots, and blanks and wildcard patterns are dropped; null or empty input
 * yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ScaResolver.Utils;

public static class IncludeArchiveFilesParser
{
    private static readonly char[] WildcardCharacters = { '*', '?', '!', '[', ']' };

    public static ICollection<string> Parse(ICollection<string> entries)
    {
        if (entries == null || entries.Count == 0)
        {
            return new List<string>();
        }

        // The set ignores case, so " .JAR" and "jar" collapse into a single "jar". The set does
        // not define the output order.
        HashSet<string> parsedEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (string entry in entries)
        {
            string extension = (entry ?? string.Empty).Trim();

            // Strip leading dots (".jar" -> "jar")
            if (extension.StartsWith('.'))
            {
                // Removes every leading dot, so "..war" becomes "war".
                extension = extension.TrimStart('.');
            }

            if (IsValidExtension(extension))
            {
                parsedEntries.Add(extension.ToLowerInvariant());
            }
        }

        return parsedEntries.ToList();
    }

    private static bool IsValidExtension(string entry)
    {
        // Rejects patterns such as "*.zip" rather than expanding them.
        return !string.IsNullOrWhiteSpace(entry) && entry.IndexOfAny(WildcardCharacters) < 0;
    }
}
