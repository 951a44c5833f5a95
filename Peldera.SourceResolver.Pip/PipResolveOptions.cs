using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Peldera.SourceResolver.Pip
{
    internal sealed class PipResolveOptions : ResolveOptions
    {
        /// <summary>
        /// Describes the minimum version of Python on the machine, that would be used to resolve the dependencies.
        /// </summary>
        public static readonly PythonVersion DefaultPythonVersion = PythonVersion.Python3;

        /// <summary>
        /// In case the <see cref="DefaultPythonVersion"/> is not available a fallback python version should be used.
        /// </summary>
        public static readonly PythonVersion FallbackPythonVersion = PythonVersion.Python2;

        /// <summary>
        /// Describes the order in which python versions should be leveregd for dependency resolution.
        /// </summary>
        public static readonly IEnumerable<PythonVersion> DefaultVersionsByPriority = new ReadOnlyCollection<PythonVersion>(
            new[] { DefaultPythonVersion, FallbackPythonVersion });

        /// <summary>
        /// Specifies whether the file that is being resolved should have results that would be filtered out in the final 
        /// resolution result.
        /// </summary>
        public bool FileShouldNotBeResolved { get; set; }

        /// <summary>
        /// Describes the order in which python versions should be leveregd for dependency resolution.
        /// </summary>
        public IEnumerable<PythonVersion> VersionsByPriority { get; set; } = DefaultVersionsByPriority;

        /// <summary>
        /// Creates new PipResolveOptions.
        /// </summary>
        /// <param name="dependencyResolver">Describes the <see cref="DependencyResolver">dependency resolver</see> that was used to resolved the dependencies.</param>
        /// <param name="fileShouldNotBeResolved">Represents whether the <see cref="FileShouldNotBeResolved"/>.  Defaults to <see langword="false"/>.</param> 
        public PipResolveOptions(string dependencyResolver = "PipRequirementsDependencyResolver", bool fileShouldNotBeResolved = false)
            : base( DependencyType.Pip , dependencyResolver, false)
        {
            FileShouldNotBeResolved = fileShouldNotBeResolved;
        }
    }
}
