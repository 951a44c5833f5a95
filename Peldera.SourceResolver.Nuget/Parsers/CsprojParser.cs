/*
 * Reads a project file and collects its PackageReference items as name and version pairs. The file
 * is read under the scan's combined cancellation token and parsed with XDocument. Invalid XML
 * yields an empty set instead of an exception. Lookups use the root element's namespace, so both
 * plain SDK-style files and files declaring the MSBuild namespace resolve.
 */
using System.IO.Abstractions;
using System.Xml;
using System.Xml.Linq;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Nuget.Parsers;

public sealed class CsprojParser : ICsprojParser
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    /// <summary>
    /// Obtained once at construction, so every read by this instance uses the same scan
    /// cancellation context.
    /// </summary>
    private readonly CancellationTokenContext _cancellationToken;

    public CsprojParser(IFileSystem fileSystem, IExtendedLogger logger, ICancellationTokenProvider cancellationTokenProvider)
    {
        _fileSystem = fileSystem;
        _logger = logger;
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
    }

    public async Task<ISet<Package>> GetPackageReferences(string csProjPath)
    {
        var packages = new HashSet<Package>();
        XDocument? doc;
        try
        {
            // Only XML parse errors are caught below. Read failures and cancellation propagate to
            // the caller.
            var fileContent = await _fileSystem.ReadFileAsync(csProjPath, _logger, _cancellationToken.ScanCombinedCancellationToken);
            doc = XDocument.Parse(fileContent);
        }
        catch (XmlException ex)
        {
            _logger.Warning($"Not a valid file. File path: {csProjPath}", ex);
            return packages;
        }
        
        // Every lookup uses the root's namespace, so an element placed in a different namespace
        // from the root would be missed.
        var ns = doc.Root?.Name.Namespace ?? XNamespace.None;
        // Only direct ItemGroup children of a root Project element are searched. References nested
        // deeper, such as inside Choose/When, are not seen, and a root not named Project gives
        // null.
        var packageReferences = doc.Element(ns + "Project")?.Elements(ns + "ItemGroup").Elements(ns + "PackageReference");
        if (packageReferences.IsNullOrEmpty())
        {
            _logger.Info("No package references found.");
            return packages;
        }

        foreach (var reference in packageReferences)
        {
            // Attribute names are case-sensitive, so "include" is not recognised. References that
            // use Update or Remove without Include are skipped.
            var packageReferenceAttribute = reference.Attribute("Include");
            if (packageReferenceAttribute == null)
            {
                _logger.Info("Package reference does not have \"Include\" attribute.");
                continue;
            }

            var packageReference = packageReferenceAttribute.Value;
            var packageVersion = GetPackageVersion(reference);
            packages.Add(new Package(packageReference, packageVersion));
        }
        return packages;
    }

    /// <summary>
    /// A Version attribute takes precedence over a nested Version element, and with neither the
    /// result is "latest". For example, &lt;PackageReference
    /// Include="X"&gt;&lt;Version&gt;1.2&lt;/Version&gt;&lt;/PackageReference&gt; gives "1.2".
    /// </summary>
    private static string GetPackageVersion(XElement reference)
    {
        var versionAttribute = reference.Attribute("Version");
        if (versionAttribute != null)
            return versionAttribute.Value;
                        
        var versionElement = reference.Element(reference.Name.Namespace + "Version");
        if (versionElement != null)
            return versionElement.Value;
                        
        return "latest";
    }
}
