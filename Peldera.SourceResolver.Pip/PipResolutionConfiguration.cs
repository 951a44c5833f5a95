/*
 * Reports the file patterns that pip resolution supports: the four requirements-name patterns plus
 * pyproject.toml, setup.cfg and setup.py, with a new pattern object built on each read.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Pip;

internal sealed class PipResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => new(Constants.RequirementsFileName, Constants.PyProjectTomlFile,
        Constants.SetupCfgFile, Constants.SetupPyFile);
}
