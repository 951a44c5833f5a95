/*
 * Reads a project file and collects its PackageReference items as name and version pairs. The file
 * is parsed with LINQ to XML under the root element's namespace, so both namespaced and
 * namespace-free project files match. References are taken only from ItemGroup elements directly
 * under a Project root.
 */
using System.Xml;
using System.Xml.Linq;
using Castle.Core.Internal;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Nuget.Parsers;

public sealed class CsprojParser : ICsprojParser
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    public CsprojParser(IFileSystem fileSystem, IExtendedLogger logger)
    {
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public async Task<ISet<Package>> GetPackageReferences(string csProjPath)
    {
        var packages = new HashSet<Package>();
        XDocument document;

        try
        {
            var xmlContent = await _fileSystem.ReadFileAsync(csProjPath);
            document = XDocument.Parse(xmlContent);
        }
        catch (XmlException xmlException)
        {
            _logger.Warning(@$"Not a valid file. File path: {csProjPath}", xmlException);
            return packages;
        }

        var ns = document.Root?.Name.Namespace ?? XNamespace.None;
        var packageReferences = document.Element(ns + "Project")?.Elements(ns + "ItemGroup").Elements(ns + "PackageReference");

        // The query is null when the root is not Project; an empty set is returned in that case as
        // well as when no references exist.
        if (packageReferences.IsNullOrEmpty())
        {
            _logger.Info("No package references found.");
            return packages;
        }

        foreach (XElement reference in packageReferences!)
        {
            var includeAttribute = reference.Attribute("Include");

            // A reference without Include, such as one using Update, is skipped.
            if (includeAttribute is null)
            {
                _logger.Info(@"Package reference does not have ""Include"" attribute.");
                continue;
            }

            string packageName = includeAttribute.Value;
            string packageVersion = GetPackageVersion(reference);

            packages.Add(new Package(packageName, packageVersion));
        }

        return packages;
    }
    
    /// <summary>
    /// Prefers a Version attribute, then a Version child element in the same namespace, and returns
    /// an empty string when neither exists.
    /// </summary>
    private static string GetPackageVersion(XElement reference)
    {
        var versionAttribute = reference.Attribute("Version");
        if (versionAttribute != null)
        {
            return versionAttribute.Value;
        }

        var versionElement = reference.Element(reference.Name.Namespace + "Version");
        return versionElement != null ? versionElement.Value : string.Empty;
    }
}
