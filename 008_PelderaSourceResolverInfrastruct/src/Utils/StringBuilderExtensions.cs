/*
 * Trims trailing characters from a StringBuilder in place, defaulting to spaces when no characters
 * are given.
 */
using System;
using System.Linq;
using System.Text;
using Peldera.Infra;

namespace Peldera.SourceResolver.Infrastructure.Utils
{
    public static class StringBuilderExtensions
    {
        public static StringBuilder TrimEnd(this StringBuilder sb, params char[] blacklist)
        {
            if (blacklist.IsNullOrEmpty()) { blacklist = new[] { ' ' }; }

            if (sb == null
                || sb.Length == 0)
            {
                return sb;
            }

            // Walks back from the end. For "abc  " the walk stops at index 2, so the length
            // becomes 3. A builder made only of listed characters ends at -1 and becomes empty.
            var actualLength = sb.Length - 1;

            for (; actualLength >= 0; actualLength--)
            {
                if (!blacklist.Contains(sb[actualLength])){ break; }
            }

            if (actualLength < (sb.Length - 1)){ sb.Length = actualLength + 1; }

            return sb;
        }
    }
}
