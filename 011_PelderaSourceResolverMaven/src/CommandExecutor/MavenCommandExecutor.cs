/*
 * Thin adapter over a general command executor: it wraps Maven command lines in CommandRequest
 * objects and hands them to that executor. Maven counts as installed when mvn --version executes
 * successfully. The native resolver counts as installed when the host is Linux and its executable
 * exists at MavenResolution.MavenResolverExecutablePath.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;

namespace Peldera.SourceResolver.Maven.CommandExecutor;

internal sealed class MavenCommandExecutor : IMavenCommandExecutor
{
    private const string CheckMavenInstallCommand = "mvn --version";

    private readonly ICommandExecutor _commandExecutor;
    private readonly IOperatingSystemProvider _operatingSystemProvider;

    public MavenCommandExecutor(
        ICommandExecutor commandExecutor,
        IOperatingSystemProvider operatingSystemProvider)
    {
        _commandExecutor = commandExecutor;
        _operatingSystemProvider = operatingSystemProvider;
    }

    public Task<CommandResult> InvokeCliService(string workingDirectory, string command, IDictionary<string, string> environmentVariables = null)
    {
        // Environment variables default to null and are passed through as given.
        var request = new CommandRequest(workingDirectory, command, environmentVariables);
        return _commandExecutor.ExecuteCommand(request);
    }

    public Task<bool> IsMavenInstalled()
    {
        var request = new CommandRequest(CheckMavenInstallCommand);
        return _commandExecutor.IsCommandSuccessfullyExecuted(request);
    }
    /// <summary>
    /// The Linux check runs first, so the file is probed only on Linux.
    /// </summary>
    public bool IsNativeMavenApiInstalled() =>
        _operatingSystemProvider.IsLinux() && File.Exists(MavenResolution.MavenResolverExecutablePath);
}
