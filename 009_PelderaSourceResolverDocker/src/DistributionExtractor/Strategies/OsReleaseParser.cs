/*
 * Reads /etc/os-release from a layer, taking ID as the name and VERSION_ID as the version.
 */
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;

namespace Peldera.SourceResolver.Docker.DistributionExtractor.Strategies;

public sealed class OsReleaseParser : AbstractParser
{
    public OsReleaseParser(IFileSystem fileSystem, IExtendedLogger logger)
        : base(fileSystem, logger)
    {
    }

    /// <summary>
    /// Multiline makes ^ match at each line start, so "VERSION_ID=" cannot match here even though
    /// it contains "ID=".
    /// </summary>
    protected override Regex DistributionRegex =>
        new("^ID=(.+)", RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// Unanchored, so the first VERSION_ID= in the file supplies the version.
    /// </summary>
    protected override Regex VersionRegex => new(@"VERSION_ID=(.+)", RegexOptions.Compiled);
    
    protected override string TargetFile => "/etc/os-release";
}
