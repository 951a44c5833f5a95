/*
 * Declares the pip dependency service: given a requirements file and a diagnostics scope, it
 * returns the parsed dependency tree rows, and disposing it releases whatever the resolution
 * created.
 */
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Services;
using Peldera.SourceResolver.Pip.Models;
using System;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Pip.Services
{
    public interface IPipService : IDependencyService, IDisposable
    {
        Task<DependencyServiceResolutionResult<PipTextTreeRow>> ResolveDependencies(string requirementsFilePath, IScanMetadataCollectionScope scope);
    }
}
