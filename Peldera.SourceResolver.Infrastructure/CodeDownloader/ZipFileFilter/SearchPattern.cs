using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Infrastructure.CodeDownloader.ZipFileFilter;

/// <summary>
/// A compiled zip search pattern with its include/exclude nature and position in the
/// pattern list.
/// </summary>
public sealed class SearchPattern
{
    /// <summary>Pattern value, without the leading ! or - marker.</summary>
    public string Pattern { get; }

    /// <summary>Compiled regular expression equivalent of <see cref="Pattern"/>.</summary>
    public Regex Regex { get; }

    /// <summary>When true, entries matching this pattern are included in the extraction; otherwise excluded.</summary>
    public bool IsInclude { get; }

    /// <summary>Original position of the pattern in the filter list.</summary>
    public int Index { get; }

    public SearchPattern(string pattern, Regex regex, bool isInclude, int index)
    {
        Pattern = pattern;
        Regex = regex;
        IsInclude = isInclude;
        Index = index;
    }
}
