/*
 * Gathers pip options from single requirements-file lines and renders them as one command-line
 * string. Each Update method matches the line as a flag plus a value and ignores lines that do not
 * match. A list value is stored only the first time it is seen, and GetOptions reads the state
 * that the calls so far have built up.
 */
using System.IO.Abstractions;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Pip.DependencyResolution;

internal sealed class RequirementFileFlagCollector(IFileSystem fileSystem) : IRequirementFileFlagCollector
{
    /// <summary>
    /// Takes a leading dash flag, then '=' or whitespace, then the first non-space run:
    /// "--trusted-host = h1 x" gives flag "--trusted-host" and value "h1".
    /// </summary>
    private static readonly Regex FlagRegex = new(@"^(?<flag>--?[\w-]+)(?:\s*=\s*|\s+)(?<value>\S+)", RegexOptions.Compiled);

    private string _indexUrl = string.Empty;
    private readonly List<string> _extraIndexUrls = new();
    private readonly List<string> _constraints = new();
    private readonly List<string> _trustedHosts = new();

    public void UpdateIndexOptions(string line)
    {
        if (!TryParse(line, out var flag, out var value))
            return;

        // Any matched flag other than --extra-index-url sets the single index URL, so "-i a"
        // followed by "--index-url b" leaves "b".
        if (flag == "--extra-index-url")
            AddOnce(_extraIndexUrls, value);
        else
            _indexUrl = value;
    }

    public void UpdateInstallOptions(string directoryName, string line)
    {
        // The flag is not checked. A relative value is joined to directoryName, so "c.txt" with
        // "/r" becomes "/r/c.txt".
        if (TryParse(line, out _, out var value))
            AddOnce(_constraints, fileSystem.Path.IsPathRooted(value) ? value : fileSystem.Path.Combine(directoryName, value));
    }

    public void UpdateGeneralOptions(string line)
    {
        // The flag is not checked; any matched value is kept as a trusted host.
        if (TryParse(line, out _, out var value))
            AddOnce(_trustedHosts, value);
    }

    /// <summary>
    /// The output order is index URL, extra index URLs, constraints, then trusted hosts, each kept
    /// in first-seen order. When nothing was collected, the result is an empty string.
    /// </summary>
    public string GetOptions()
    {
        var options = new List<string>();
        if (!string.IsNullOrEmpty(_indexUrl))
            options.Add("--index-url " + _indexUrl);
        options.AddRange(_extraIndexUrls.Select(url => "--extra-index-url " + url));
        options.AddRange(_constraints.Select(file => "-c " + file));
        options.AddRange(_trustedHosts.Select(host => "--trusted-host " + host));
        return string.Join(" ", options);
    }

    private static bool TryParse(string line, out string flag, out string value)
    {
        var match = FlagRegex.Match(line.Trim());
        flag = match.Groups["flag"].Value;
        value = match.Groups["value"].Value;
        return match.Success;
    }

    private static void AddOnce(List<string> values, string value)
    {
        if (!values.Contains(value))
            values.Add(value);
    }
}
