/*
 * Runs the lerna CLI through the shared command executor. It checks whether lerna is present with
 * a version call, and runs bootstrap in a working directory, adding --hoist when asked. Any extra
 * Lerna arguments from the scan arguments are appended to the command.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;


namespace Peldera.SourceResolver.Npm.Services
{
    public sealed class LernaCommandExecutor : ILernaCommandExecutor
    {
        private const string LernaPath = "lerna";

        private readonly ICommandExecutor _commandExecutor;
        private readonly IScanArguments _scanArguments;

        public LernaCommandExecutor(ICommandExecutor commandExecutor, IScanArgumentsProvider scanArgumentsProvider)
        {
            _commandExecutor = commandExecutor;
            // Scan arguments are read once, at construction, and reused for every bootstrap.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
        }
        public Task<bool> IsInstalled()
        {
            return _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest($"{LernaPath} -v"));
        }

        public async Task RunBootstrapCommand(string workingDirectory, bool useHoistFlag)
        {
            // When no Lerna arguments exist, the value is null and interpolates as empty, leaving
            // the command with a trailing space.
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Lerna, out var additionalArguments);
            var bootstrapCommand = useHoistFlag ? $"{LernaPath} bootstrap --hoist" : $"{LernaPath} bootstrap";
            var installCommand = $"{bootstrapCommand} {additionalArguments}";

            var result = await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, installCommand));
            // An exit code of -1 is treated as a timeout and does not throw. Any other non-zero
            // code throws with the command, error and output.
            const int TimeoutExitCode = -1;
            if (result.ExitCode != 0 && result.ExitCode != TimeoutExitCode)
            {
                throw new InstallDependenciesFailureException($"Could not bootstrap lerna project with command `{installCommand}`",
                    ResolvingModuleType.Npm, installCommand, result.Error, result.Output);
            };
        }


    }

}
