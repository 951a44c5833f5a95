/*
 * Supplies Maven-specific values to the base ConfigurationFileManager: the configuration file name
 * settings.xml, the directory name .m2 and the single Maven execution environment. Every
 * constructor dependency is passed unchanged to the base class.
 */
using System.Collections.Generic;
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.ConfigurationManager;

#pragma warning disable CA1416

namespace Peldera.SourceResolver.Maven;

public sealed class MavenConfigurationManager(
    IntegrationsConfigurationMapper integrationsConfigurationMapper,
    IUserContextProvider userContextProvider,
    IFileSystem             fileSystem,
    ICommandExecutor        commandExecutor,
    ISourceResolverConfiguration  sourceResolverConfiguration,
    IExtendedLogger           logger )
    : ConfigurationFileManager(integrationsConfigurationMapper,
        userContextProvider,
        fileSystem,
        commandExecutor,
        sourceResolverConfiguration,
        logger )
{
    public override string GetPackageManagerConfigurationFile() =>
        "settings.xml";

    public override string GetPackageManagerDirectory() => ".m2";

    /// <summary>
    /// The collection expression yields exactly one environment, so only Maven is reported for this
    /// manager.
    /// </summary>
    public override IReadOnlyCollection<ExecutionEnvironment> GetPackageManagerExecutionEnvironments() =>
        [ExecutionEnvironment.Maven];
}
