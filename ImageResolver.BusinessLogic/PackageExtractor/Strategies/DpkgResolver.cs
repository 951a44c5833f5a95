/*
 * Plugs the dpkg status file into AbstractResolver, reading Package: and Version: fields and
 * labelling packages deb.
 */
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using ImageResolver.BusinessLogic.FileSystem;

namespace ImageResolver.BusinessLogic.PackageExtractor.Strategies;

public sealed class DpkgResolver : AbstractResolver
{
    /// <summary>
    /// \s needs one whitespace character after the colon, and .+ then takes the rest of that line
    /// as the value.
    /// </summary>
    private static readonly Regex _packageRegex = new Regex(@"Package:\s(.+)", RegexOptions.Compiled);
    private static readonly Regex _versionRegex = new Regex(@"Version:\s(.+)", RegexOptions.Compiled);

    protected override Regex PackageRegex => _packageRegex;
    protected override Regex VersionRegex => _versionRegex;
    protected override string StatusFile => "var/lib/dpkg/status";
    protected override string Type => "deb";

    public DpkgResolver(IFileSystem fileSystem,
                        IExtendedLogger logger) : base(fileSystem, logger)
    {
    }
}
