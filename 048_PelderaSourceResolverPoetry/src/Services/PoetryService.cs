/*
 * Runs one Poetry resolution. It opens a nested metrics scope, confirms poetry is available,
 * derives the working directory from the manifest's folder, and installs dependencies when no lock
 * file was found. It then generates the rows and hands them to the generic text-tree resolver,
 * which writes into the shared resolution service. Failures leave as typed exceptions.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;
using Peldera.SourceResolver.Poetry.Models;
using System.IO;

namespace Peldera.SourceResolver.Poetry.Services
{
    public sealed class PoetryService : IPoetryService
    {
        private readonly IPoetryCommandExecutorService _poetryCommandExecutor;
        private readonly IPoetryDependencyTreeGeneratorService _poetryDependencyTreeGenerator;

        public PoetryService(IPoetryCommandExecutorService poetryCommandExecutor,
                             IPoetryDependencyTreeGeneratorService poetryDependencyTreeGenerator)
        {
            _poetryCommandExecutor = poetryCommandExecutor;
            _poetryDependencyTreeGenerator = poetryDependencyTreeGenerator;
        }

        public async Task ResolveDependencyTree(IScanMetadataCollectionScope scope, 
                                                PoetryResolveOptions resolveOptions, 
                                                string baseDirectory, 
                                                string relativeFilePath,
                                                IDependencyResolutionService dependencyResolutionService)
        {
            // Disposed when the method exits, whether it returns or throws.
            using var internalScope = scope.StartNewScope(nameof(PoetryDependencyResolver));
            if (!await _poetryCommandExecutor.IsPoetryInstalled())
            {
                // Carries status PoetryIsNotInstalled, so a missing tool is reported apart from
                // other failures.
                throw new PrerequisiteException("Poetry is not available", ResolvingModuleType.Poetry, DependencyResolverStatus.PoetryIsNotInstalled);
            }

            // Base "/repo" with "app/pyproject.toml" gives "/repo/app"; a file at the root gives
            // the base directory itself.
            var workingDirectory = Path.Combine(baseDirectory, Path.GetDirectoryName(relativeFilePath) ?? string.Empty);
            
            // Install runs only when the analyzer found no poetry.lock beside the manifest; a
            // non-zero exit stops the resolution.
            if (resolveOptions.LockFile is null)
            {
                var commandResult = await _poetryCommandExecutor.InstallDependencies(workingDirectory);
                if (commandResult.ExitCode != 0)
                {
                    throw new InstallDependenciesFailureException($"Poetry dependencies tree generator fail to execute command to install dependencies", ResolvingModuleType.Poetry);
                }
            }
            
            var rows = await _poetryDependencyTreeGenerator.GenerateDependencyTree(workingDirectory);
            // Rows arrive in tree order with their Hierarchy values.
            TextTreeDependencyResolver<PoetryTextTreeRow>.ResolveTreeDependencies(rows, dependencyResolutionService);
        }
    }
}
