/*
 * Runs Lerna commands through the shared command executor: a version check to see whether Lerna is
 * present, and a bootstrap that installs a Lerna project, optionally hoisted, with any extra Lerna
 * arguments from the scan settings appended.
 */
using System;
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration.CustomArguments;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

namespace Peldera.SourceResolver.Npm.Services
{
    public sealed class LernaCommandExecutor : ILernaCommandExecutor
    {
        private const string LernaPath = "lerna";

        private readonly ICommandExecutor _commandExecutor;
        private readonly IScanArguments _scanArguments;

        public LernaCommandExecutor(
            ICommandExecutor commandExecutor,
            IScanArgumentsProvider scanArgumentsProvider
        )
        {
            _commandExecutor = commandExecutor;
            // Scan arguments are read once, when the object is built.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
        }

        /// <summary>
        /// Lerna counts as installed when "lerna -v" runs successfully.
        /// </summary>
        public Task<bool> IsInstalled() =>
            _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest($"{LernaPath} -v"));

        public async Task RunBootstrapCommand(string workingDirectory, bool useHoistFlag)
        {
            // With no Lerna entry, installArgs stays null and the command becomes "lerna bootstrap
            // " with a trailing space.
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Lerna, out string installArgs);
            string bootstrapCommand = useHoistFlag ? $"{LernaPath} bootstrap --hoist" : $"{LernaPath} bootstrap";
            string installCommand = $"{bootstrapCommand} {installArgs}";
            CommandResult output = await _commandExecutor.ExecuteCommand(
                new CommandRequest(workingDirectory, installCommand)
            );
            // Exit codes 0 and -1 both count as success; any other code throws with the command,
            // stderr and stdout.
            if (output.ExitCode != 0 &&
                output.ExitCode != -1)
            {
                throw new InstallDependenciesFailureException(
                    $"Could not bootstrap lerna project with command `{installCommand}`",
                    ResolvingModuleType.Npm,
                    installCommand,
                    output.Error,
                    output.Output
                );
            }
        }
    }
}
