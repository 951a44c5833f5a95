/*
 * Reads Alpine's apk database from the layer. Each package stanza starts with a P: line and
 * carries its version on a V: line, for example P:musl then V:1.2. Results are labelled apk.
 */
using System.Text.RegularExpressions;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Docker.PackageExtractor.Strategies;

public sealed class AlpineResolver : AbstractResolver
{
    protected override Regex PackageRegex => new("P:(.+)", RegexOptions.Compiled);
    protected override Regex VersionRegex => new("V:(.+)", RegexOptions.Compiled);
    protected override string StatusFile => "lib/apk/db/installed";
    protected override string Type => "apk";

    public AlpineResolver(IFileSystem fileSystem, IExtendedLogger logger)
        : base(fileSystem, logger) { }
}
