/*
 * Runs the pod command-line tool through the shared command executor. A version check tells
 * whether the tool is installed, and pod install run in a given directory produces Podfile.lock.
 * The install step adds any extra arguments configured for CocoaPods and any proxy taken from the
 * scan arguments.
 */
using Peldera.SourceResolver.CocoaPods.Proxy;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.Infra;

namespace Peldera.SourceResolver.CocoaPods.CommandExecutor;

public sealed class CocoaPodsCommandExecutor : ICocoaPodsCommandExecutor
{
    private readonly ICocoaPodsProxyBuilder _proxyBuilder;
    private readonly ICommandExecutor _commandExecutor;
    private readonly IScanArguments _scanArguments;

    /// <summary>
    /// The placeholder takes the configured extra arguments. When none are configured, TryGetValue
    /// leaves the value null and string.Format inserts an empty string, leaving only a trailing
    /// space.
    /// </summary>
    private const string InstallCommand = "pod install --allow-root {0}";
    private const string CheckAvailable = "pod --version --allow-root";

    public CocoaPodsCommandExecutor(
        ICommandExecutor commandExecutor,
        ICocoaPodsProxyBuilder proxyBuilder,
        IScanArgumentsProvider scanArgumentsProvider)
    {
        _proxyBuilder = proxyBuilder;
        _commandExecutor = commandExecutor;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    public Task<bool> IsCocoaPodsAvailable()
        => _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest(CheckAvailable));

    public async Task GeneratePodfileLock(string workingDirectory)
    {
        var proxies = _proxyBuilder.GetProxy(_scanArguments.Proxies);
        
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.CocoaPodsPodspec, out var additionalArguments);
      
        var command = string.Format(InstallCommand, additionalArguments);

        // An empty proxy map selects the request form without proxies, so no proxy settings are
        // passed when none were configured.
        var commandRequest = proxies.IsNullOrEmpty()
            ? new CommandRequest(workingDirectory, command)
            : new CommandRequest(workingDirectory, command, proxies);

        var commandResult = await _commandExecutor.ExecuteCommand(commandRequest);
        
        // Any non-zero exit becomes InstallDependenciesFailureException carrying both output
        // streams; the resolver catches it and records a failed status.
        if (commandResult.ExitCode != 0)
        {
            throw new InstallDependenciesFailureException(
                message: "Failed to generate Podfile.lock",
                resolvingModuleType: PackageManagersDomain.ResolvingModuleType.CocoaPodsPodspec,
                command: InstallCommand,
                stdErr: commandResult.Error,
                stdOut: commandResult.Output);
        }
    }
}
