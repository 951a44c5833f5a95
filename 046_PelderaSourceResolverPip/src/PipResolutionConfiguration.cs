/*
 * Declares which file names the pip resolvers handle. It exposes one pattern set for requirements
 * files, one for setuptools manifests, and a combined set of all of them.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.Pip;

[SuppressMessage("Minor Code Smell", "S1118:Utility classes should not have public constructors", Justification = "Autofac constructor")]
internal sealed class PipResolutionConfiguration : IResolutionConfiguration
{
    /// <summary>
    /// Several name patterns joined by commas in one string, including wildcard forms such as
    /// requirements-*.txt.
    /// </summary>
    private const string RequirementsFileName = "requirements.txt,requirements-*.txt,requirement.txt,requirement-*.txt";
    public const string PyProjectTomlFile = "pyproject.toml";
    public const string SetupCfgFile = "setup.cfg";
    public const string SetupPyFile = "setup.py";

    public static readonly ScanFilePattern PipRequirementsScanPattern =
        new(RequirementsFileName);

    /// <summary>
    /// Used by PipResolveOptionsAnalyzer to route pyproject.toml, setup.cfg and setup.py to the
    /// setuptools resolver.
    /// </summary>
    public static readonly ScanFilePattern PipSetupToolsScanPattern =
        new(PyProjectTomlFile,
            SetupCfgFile,
            SetupPyFile);

    /// <summary>
    /// Builds a new pattern object on each read rather than caching one.
    /// </summary>
    public ScanFilePattern SupportedFilePatterns =>
        new(RequirementsFileName,
            PyProjectTomlFile,
            SetupCfgFile,
            SetupPyFile);
}
