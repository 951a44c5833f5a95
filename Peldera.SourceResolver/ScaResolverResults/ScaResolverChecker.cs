/*
 * Finds the dependency-results file that an earlier resolver run left under a project folder and
 * returns its text, or an empty string when none can be picked. Files are matched recursively
 * against DependencyResultsPattern. A single match is read directly. When there are several, only
 * a file named DependencyResults directly at the project root settles the choice, and it is read
 * through the injected IFileSystem.
 */
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain;

namespace Peldera.SourceResolver.ScaResolverResults;

public sealed class ScaResolverChecker : IScaResolverChecker
{
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;

    public ScaResolverChecker(IExtendedLogger logger, IFileSystem fileSystem)
    {
        _logger = logger;
        _fileSystem = fileSystem;
    }

    public async Task<string> CheckIfItComesFromScaResolver(string projectPath)
    {
        // Searches every subfolder. If projectPath does not exist, Directory.EnumerateFiles throws
        // instead of returning nothing.
        var dormeviaTargetFiles = Directory.EnumerateFiles(projectPath, "*.*", SearchOption.AllDirectories)
            .Where(f => ScaResolverConstants.DependencyResultsPattern.IsMatchingAnyPattern(f)).ToList();


        var checkDormeViaResolver = string.Empty;

        // If there's more than one .cxsca-results.json we should try to deduce which one to use:
        if (dormeviaTargetFiles.Count > 1)
        {
            _logger.Info($"Multiple {ScaResolverConstants.DependencyResults} found.");

            // Assume the root path is the tenant/project root folder.
            var rootManifestResult = Path.Combine(projectPath, ScaResolverConstants.DependencyResults);
                            
            // Example: with matches at the root and in lib/, the root file is read. With matches
            // only in lib/ and app/, the result stays an empty string and only the warning is
            // logged.
            if (_fileSystem.File.Exists(rootManifestResult))
            {                    
                checkDormeViaResolver = await _fileSystem.File.ReadAllTextAsync(rootManifestResult);
                _logger.Info($"Taking {ScaResolverConstants.DependencyResults} from root.");
            }
            else
            {
                _logger.Warning($"Could not infer which {ScaResolverConstants.DependencyResults} to use, attempting manifest resolution.");
            }
        }
        else if (dormeviaTargetFiles.Count == 1)
        {
            var resultPath = dormeviaTargetFiles.FirstOrDefault();

            checkDormeViaResolver = await _fileSystem.File.ReadAllTextAsync(resultPath!);
        }

        // An empty string covers both zero matches and a tie that the root file could not settle.
        return checkDormeViaResolver;
    }
}
