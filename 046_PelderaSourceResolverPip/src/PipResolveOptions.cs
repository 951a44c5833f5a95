/*
 * Pip-specific resolve options: which resolver handles the file, whether the file should be
 * skipped, and the ordered Python versions to try.
 */
using System.Collections.ObjectModel;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.Infrastructure;
using System.Diagnostics.CodeAnalysis; 

namespace Peldera.SourceResolver.Pip;

[SuppressMessage("Minor Code Smell", "S1118:Utility classes should not have public constructors", Justification = "Autofac constructor")]
internal sealed class PipResolveOptions : ResolveOptions
{
    public static readonly PythonVersion DefaultPythonVersion = PythonVersion.Version3X;
    public static readonly PythonVersion FallbackPythonVersion = PythonVersion.Version2X;
    /// <summary>
    /// A shared read-only collection, so every instance left on the default refers to the same
    /// list: Version3X first, then Version2X.
    /// </summary>
    public static readonly IEnumerable<PythonVersion> DefaultVersionsByPriority = new ReadOnlyCollection<PythonVersion>(new[]
    {
        DefaultPythonVersion,
        FallbackPythonVersion
    });

    /// <summary>
    /// Defaults to the requirements resolver; PipResolveOptionsAnalyzer passes the setuptools
    /// resolver name for setuptools manifests.
    /// </summary>
    public PipResolveOptions(
        string dependencyResolver = nameof(PipRequirementsDependencyResolver),
        bool fileShouldNotBeResolved = false)
        : base(DependencyType.Pip, dependencyResolver)
    {
        FileShouldNotBeResolved = fileShouldNotBeResolved;
    }

    /// <summary>
    /// Set to true by the analyzer for setup.cfg files and for setup.py files that have a sibling
    /// pyproject.toml.
    /// </summary>
    public bool FileShouldNotBeResolved { get; set; }
    
    /// <summary>
    /// The order of versions to use when building the tree.
    /// When first pip tree build fails, the next version will be used.
    /// </summary>
    public IEnumerable<PythonVersion> VersionsByPriority { get; set; } = DefaultVersionsByPriority;
}
