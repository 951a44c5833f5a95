/*
 * Runs the pod command line for the resolver: a version call to test whether CocoaPods can run,
 * and pod install in a Podfile directory to produce Podfile.lock. Both go through ICommandExecutor
 * in the CocoaPods execution environment. Install also passes proxy and locale variables and extra
 * arguments taken from the scan arguments.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.ProxyBuilder;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.Infra;

namespace Peldera.SourceResolver.CocoaPods.CommandExecutor
{
    public sealed class CocoaPodsCommandExecutor : ICocoaPodsCommandExecutor
    {
        private readonly IProxyBuilder _proxyBuilder;
        private readonly ICommandExecutor _commandExecutor;
        private readonly IScanArguments _scanArguments;
        /// <summary>
        /// {0} receives the extra CocoaPods arguments, and --allow-root lets pod run as the root
        /// user.
        /// </summary>
        private const string InstallCommand = "pod install --allow-root {0}";
        private const string CheckAvailable = "pod --version --allow-root";

        public CocoaPodsCommandExecutor(ICommandExecutor commandExecutor, IProxyBuilder proxyBuilder,
                                        IScanArgumentsProvider scanArgumentsProvider)
        {
            _proxyBuilder = proxyBuilder;
            _commandExecutor = commandExecutor;
            _scanArguments = scanArgumentsProvider.GetScanArguments();
        }

        public Task<bool> IsCocoaPodsAvailable()
        {
            // The result is the executor's verdict on whether "pod --version" succeeded.
            return _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest(CheckAvailable, ExecutionEnvironment.CocoaPods));
        }

        public async Task GeneratePodfileLock(string workingDirectory)
        {
            var environmentVariables = new Dictionary<string, string>();
            // When a proxy is configured, each name in Constants.ProxyEnvVarsNames is mapped to
            // the same URL.
            var proxyUrl = _proxyBuilder.GetProxy(_scanArguments.Proxies, false);
            if (!string.IsNullOrEmpty(proxyUrl))
            {
                environmentVariables.AddRange(Constants.ProxyEnvVarsNames.ToDictionary(proxyEnvVarName => proxyEnvVarName, _ => proxyUrl));
            }

            // Forces a UTF-8 locale for the pod process.
            environmentVariables["LC_ALL"] = "en_US.UTF-8";

            // With no entry for CocoaPods the out value stays null, and string.Format writes an
            // empty string for it, giving "pod install --allow-root ".
            _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.CocoaPods, out var additionalCocoaPodArguments);
            var command = string.Format(InstallCommand, additionalCocoaPodArguments);
            var result = await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command, environmentVariables, ExecutionEnvironment.CocoaPods));

            // A non-zero exit becomes InstallDependenciesFailureException carrying the process
            // error and output. The resolver catches it and records AnalyzerFailed.
            if (result.ExitCode != 0)
            {
                throw new InstallDependenciesFailureException("Failed to generate Podfile.lock", ResolvingModuleType.CocoaPods, InstallCommand, result.Error, result.Output);
            }
        }
    }
}
