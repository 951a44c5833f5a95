/*
 * Removes trailing characters in a given set from a StringBuilder in place; a null or empty set
 * means a single space.
 */
using System.Linq;
using System.Text;
using Peldera.Infra;

namespace Peldera.SourceResolver.Infrastructure.Utils;

public static class StringBuilderExtensions
{
    public static StringBuilder TrimEnd(this StringBuilder sb, params char[] blacklist)
    {
        if (blacklist.IsNullOrEmpty())
        {
            blacklist = new[] { ' ' };
        }

        // A null or empty builder is returned as it is.
        if (sb == null || sb.Length == 0)
        {
            return sb;
        }
        
        // Walks back to the last character to keep. Example: "ab  " with the default gives i = 1,
        // so the length becomes 2. If every character is trimmed, i ends at -1 and the builder is
        // emptied.
        var i = sb.Length - 1;
        for (; i >= 0; i--)
        {
            if (!blacklist.Contains(sb[i]))
            {
                break;
            }
        }

        if (i < sb.Length - 1)
        {
            sb.Length = i + 1;
        }

        return sb;
    }
}
