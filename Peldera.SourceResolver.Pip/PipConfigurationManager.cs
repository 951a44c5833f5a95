/*
 * Gives the shared configuration-file handling in ConfigurationFileManager the pip-specific
 * answers it asks for: the configuration file name "pip.conf", the relative directory
 * ".config/pip" that holds it, and the five pip Python execution environments it applies to.
 * Everything else, including all the constructor's dependencies, is passed straight to the base
 * class.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.ConfigurationManager;
using Peldera.SourceResolver.PackageManagersDomain.CxLink;
using Peldera.SourceResolver.FolderAnalysis;
using Peldera.SourceResolver.FolderAnalysis.FingerprintCollectors;
using System.IO.Abstractions;

namespace Peldera.SourceResolver.Pip;

public class PipConfigurationManager : ConfigurationFileManager
{
    /// <summary>
    /// Kept so the directory path is built with the abstracted file system's separator instead of
    /// System.IO directly, which keeps it replaceable in tests.
    /// </summary>
    private readonly IFileSystem _fileSystem;

    public PipConfigurationManager(IntegrationsConfigurationMapper integrationsConfigurationMapper,
        IUserContextProvider userContextProvider,
        IFileSystem fileSystem,
        ICommandExecutor commandExecutor,
        ISourceResolverConfiguration sourceResolverConfiguration,
        IExtendedLogger logger,
        ICxLinkClient cxLinkClient,
        IConfigurationFileMetadataProvider configurationFileMetadataProvider,
        IFingerprintService fingerprintService) : base(integrationsConfigurationMapper, userContextProvider, fileSystem,
        commandExecutor, sourceResolverConfiguration, logger, cxLinkClient, configurationFileMetadataProvider, fingerprintService)
    {
        _fileSystem = fileSystem;
    }

    public override string GetPackageManagerConfigurationFile()
    {
        return "pip.conf";
    }

    public override string GetPackageManagerDirectory()
    {
        // Yields a relative path with no leading root, ".config/pip" with '/' separators or
        // ".config\pip" with '\', so the caller decides which base directory it sits under.
        return _fileSystem.Path.Combine(".config", "pip");
    }

    public override IReadOnlyCollection<ExecutionEnvironment> GetPackageManagerExecutionEnvironments()
    {
        // One Python 2.7 environment and four Python 3 ones, 3.11 to 3.14; an execution
        // environment missing from this list is not reported for pip.
        return [ExecutionEnvironment.PipPython27, ExecutionEnvironment.PipPython311, ExecutionEnvironment.PipPython312,
            ExecutionEnvironment.PipPython313, ExecutionEnvironment.PipPython314];
    }
}
