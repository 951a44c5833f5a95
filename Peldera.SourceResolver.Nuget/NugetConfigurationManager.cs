/*
 * Supplies the NuGet-specific answers that the shared configuration-file manager asks for: the
 * config file name, a relative per-user NuGet directory, and the execution environments for NuGet
 * commands. Every constructor dependency goes to the base constructor, and only the file system is
 * also kept here, for building paths.
 */
using System.Collections.Generic;
using System.IO.Abstractions;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.ConfigurationManager;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Nuget
{
    public sealed class NugetConfigurationManager : ConfigurationFileManager
    {
        private readonly IFileSystem _fileSystem;

        public NugetConfigurationManager(
            IntegrationsConfigurationMapper integrationsConfigurationMapper,
            IUserContextProvider userContextProvider,
            IFileSystem fileSystem,
            ICommandExecutor commandExecutor,
            ISourceResolverConfiguration sourceResolverConfiguration,
            IExtendedLogger logger)
            : base(
                integrationsConfigurationMapper,
                userContextProvider,
                fileSystem,
                commandExecutor,
                sourceResolverConfiguration,
                logger)
        {
            // Kept locally because the directory path below is built through the injected file
            // system rather than the static path API.
            _fileSystem = fileSystem;
        }

        public override string GetPackageManagerConfigurationFile()
        {
            return Constants.ConfigurationFileName;
        }

        public override string GetPackageManagerDirectory()
        {
            // Combine uses the platform separator, so this yields ".nuget/NuGet" on Unix or
            // ".nuget\NuGet" on Windows, with no root attached.
            return _fileSystem.Path.Combine(".nuget", "NuGet");
        }
        
        public override IReadOnlyCollection<ExecutionEnvironment> GetPackageManagerExecutionEnvironments()
        {
            // A new array is built on each call, so callers never share one instance.
            return new[]
            {
                ExecutionEnvironment.NugetDotnet8,
                ExecutionEnvironment.NugetDotnet9
            };
        }

    }
}
