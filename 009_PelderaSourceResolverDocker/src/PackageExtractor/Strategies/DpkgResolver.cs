/*
 * Reads the dpkg status file from the layer. Stanzas begin with "Package: name" and hold a
 * "Version: x" line, each needing one whitespace after the colon. Results are labelled deb.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Docker.PackageExtractor.Strategies;

public sealed class DpkgResolver : AbstractResolver
{
    protected override Regex PackageRegex => new(@"Package:\s(.+)", RegexOptions.Compiled);
    protected override Regex VersionRegex => new(@"Version:\s(.+)", RegexOptions.Compiled);
    protected override string StatusFile => "var/lib/dpkg/status";
    protected override string Type => "deb";

    public DpkgResolver(IFileSystem fileSystem, IExtendedLogger logger)
        : base(fileSystem, logger) { }
}
