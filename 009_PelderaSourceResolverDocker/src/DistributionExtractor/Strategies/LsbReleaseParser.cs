/*
 * Reads /etc/lsb-release from a layer, taking DISTRIB_ID as the name and DISTRIB_RELEASE as the
 * version.
 */
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;

namespace Peldera.SourceResolver.Docker.DistributionExtractor.Strategies;

public sealed class LsbReleaseParser : AbstractParser
{
    public LsbReleaseParser(IFileSystem fileSystem, IExtendedLogger logger)
        : base(fileSystem, logger)
    {
    }

    /// <summary>
    /// Not anchored, so the first DISTRIB_ID= anywhere matches, and the value runs to the end of
    /// that line because '.' stops at a newline.
    /// </summary>
    protected override Regex DistributionRegex => new("DISTRIB_ID=(.+)", RegexOptions.Compiled);

    protected override Regex VersionRegex => new("DISTRIB_RELEASE=(.+)", RegexOptions.Compiled);
    
    protected override string TargetFile => "/etc/lsb-release";
}
