/*
 * Plugs the apk installed database into AbstractResolver: name lines start with P:, version lines
 * with V:, and packages are labelled apk.
 */
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using ImageResolver.BusinessLogic.FileSystem;

namespace ImageResolver.BusinessLogic.PackageExtractor.Strategies;

public sealed class AlpineResolver : AbstractResolver
{
    /// <summary>
    /// Without Singleline, .+ stops at the line break, so the capture is the rest of the line; Trim
    /// in the parser removes a trailing carriage return.
    /// </summary>
    private static readonly Regex _packageRegex = new("P:(.+)", RegexOptions.Compiled);
    private static readonly Regex _versionRegex = new("V:(.+)", RegexOptions.Compiled);

    protected override Regex PackageRegex => _packageRegex;
    protected override Regex VersionRegex => _versionRegex;
    protected override string StatusFile => "lib/apk/db/installed";
    protected override string Type => "apk";

    public AlpineResolver(IFileSystem fileSystem,
                          IExtendedLogger logger) : base(fileSystem, logger)
    {
    }
}
