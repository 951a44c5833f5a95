/*
 * Supplies the npm-specific values that ConfigurationFileManager asks for: the configuration file
 * name, the directory value and the execution environments covered. Every dependency goes straight
 * to the base constructor unchanged.
 */
using System.Collections.Generic;
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.ConfigurationManager;

namespace Peldera.SourceResolver.Npm;

public sealed class NpmConfigurationManager : ConfigurationFileManager
{
    public NpmConfigurationManager(IntegrationsConfigurationMapper integrationsConfigurationMapper,
        IUserContextProvider userContextProvider, IFileSystem fileSystem, ICommandExecutor commandExecutor,
        ISourceResolverConfiguration sourceResolverConfiguration,
        IExtendedLogger logger) : base(integrationsConfigurationMapper, userContextProvider, fileSystem, commandExecutor, sourceResolverConfiguration, logger)
    {
    }

    /// <summary>
    /// A bare file name with no path, returned as the same constant on each call.
    /// </summary>
    public override string GetPackageManagerConfigurationFile() => ".npmrc";
    public override string GetPackageManagerDirectory() => "";
    /// <summary>
    /// The collection expression builds a new two-element collection on each call, with Npm7 placed
    /// before Npm6.
    /// </summary>
    public override IReadOnlyCollection<ExecutionEnvironment> GetPackageManagerExecutionEnvironments() =>
        [ExecutionEnvironment.Npm7, ExecutionEnvironment.Npm6];
}
