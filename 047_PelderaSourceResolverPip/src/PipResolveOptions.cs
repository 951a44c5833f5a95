/*
 * Per-file options for the pip resolver, carrying the ordered Python versions to try.
 */
using System.Collections.ObjectModel;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Pip;

internal sealed class PipResolveOptions : ResolveOptions
{
    public static readonly PythonVersion DefaultPythonVersion = PythonVersion.Three;
    public static readonly PythonVersion FallbackPythonVersion = PythonVersion.Two;

    /// <summary>
    /// The shared default is wrapped read-only, and every options object without an override points
    /// at this one instance, trying Python 3 first and then Python 2.
    /// </summary>
    public static readonly IEnumerable<PythonVersion> DefaultVersionsByPriority = new ReadOnlyCollection<PythonVersion>(
        new List<PythonVersion>(2) { DefaultPythonVersion, FallbackPythonVersion });

    /// <summary>
    /// The options analyzer replaces this with a single user-configured version when the project
    /// mapping has one.
    /// </summary>
    public IEnumerable<PythonVersion> VersionsByPriority { get; set; } = DefaultVersionsByPriority;

    public PipResolveOptions() : base(Infrastructure.DependencyType.Pip, nameof(PipDependencyResolver))
    {
    }
}
