/*
 * Trims chosen trailing characters from a StringBuilder in place.
 */
using System.Linq;
using System.Text;
using Peldera.Infra;

namespace Peldera.SourceResolver.Infrastructure.Utils;

public static class StringBuilderExtensions
{
    /// <summary>
    /// Removes trailing characters found in blacklist, space only when none are given, and returns
    /// the same builder. Example: "abc  " with no list gives "abc"; "x,;" with ',' and ';' gives
    /// "x"; a builder made only of listed characters ends empty.
    /// </summary>
    public static StringBuilder TrimEnd(this StringBuilder sb, params char[] blacklist)
    {
        if (blacklist.IsNullOrEmpty())
        {
            blacklist = [' '];
        }

        // Null or empty builders come back as they are.
        if (sb is not { Length: not 0 })
        {
            return sb;
        }

        // Walks back from the last index; length ends on the last kept character, or -1 when every
        // character is removed.
        var length = sb.Length - 1;
        for (; length >= 0; length--)
        {
            if (!blacklist.Contains(sb[length]))
            {
                break;
            }
        }

        // The length is changed only when at least one character was removed.
        if (length < sb.Length - 1)
        {
            sb.Length = length + 1;
        }

        return sb;
    }
}
