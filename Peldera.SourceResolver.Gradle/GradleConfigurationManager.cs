/*
 * Supplies the Gradle-specific values that the shared configuration-file base class asks for: the
 * init script file name, the relative directory it belongs in, and the execution environments to
 * run under. The constructor passes all its dependencies straight to the base class, which holds
 * the shared behaviour, so this class only overrides the three lookups.
 */
using System.IO.Abstractions;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.ConfigurationManager;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.FolderAnalysis;
using Peldera.SourceResolver.FolderAnalysis.FingerprintCollectors;
using Peldera.SourceResolver.PackageManagersDomain.CxLink;

namespace Peldera.SourceResolver.Gradle;

public sealed class GradleConfigurationManager : ConfigurationFileManager
{
    public GradleConfigurationManager(IntegrationsConfigurationMapper integrationsConfigurationMapper,
        IUserContextProvider userContextProvider, IFileSystem fileSystem,
        ICommandExecutor commandExecutor, ISourceResolverConfiguration sourceResolverConfiguration,
        IExtendedLogger logger, ICxLinkClient cxLinkClient, IConfigurationFileMetadataProvider configurationFileMetadataProvider, IFingerprintService fingerprintService)
        : base(integrationsConfigurationMapper, userContextProvider, fileSystem, commandExecutor, sourceResolverConfiguration, logger, cxLinkClient, configurationFileMetadataProvider, fingerprintService)
    {
    }

    public override string GetPackageManagerConfigurationFile()
        => "init.gradle";

    /// <summary>
    /// Combined with the platform separator, so the result is .gradle/cx on Unix and .gradle\cx on
    /// Windows, a relative path with no root.
    /// </summary>
    public override string GetPackageManagerDirectory()
        => Path.Combine(".gradle", "cx");

    /// <summary>
    /// Five environments, one for each JDK version from 8 through 25, listed in ascending order.
    /// </summary>
    public override IReadOnlyCollection<ExecutionEnvironment> GetPackageManagerExecutionEnvironments() =>
    [
        ExecutionEnvironment.GradleJdk8,
        ExecutionEnvironment.GradleJdk11,
        ExecutionEnvironment.GradleJdk17,
        ExecutionEnvironment.GradleJdk21,
        ExecutionEnvironment.GradleJdk25
    ];
}
