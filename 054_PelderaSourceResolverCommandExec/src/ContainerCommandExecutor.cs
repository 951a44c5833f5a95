/*
 * Runs commands inside a package-manager container by decorating another ICommandExecutor. When a
 * request's execution environment has a container image, the working directory becomes a cd prefix
 * relative to the scan directory. The command is then wrapped by the container commands factory,
 * using a container name built from ContainerInitializer's static values and the scan's execution
 * id, and handed to the inner executor. Requests for the Default environment, or for an
 * environment with no image, go straight to the inner executor. Output capture redirects the
 * command into a temp-file path, reads it back with cat and removes it, each step being its own
 * wrapped command.
 */
using System.IO.Abstractions;
using CommandExecution.Abstractions;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.CommandExecution.Container.ContainerManagement;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.CommandExecution.Container;

public sealed class ContainerCommandExecutor : ICommandExecutor
{
    private readonly IFileSystem _fileSystem;
    private readonly IScanArguments _scanArguments;
    private readonly ICommandExecutor _commandExecutor;
    private readonly IContainerNameFactory _containerNameFactory;
    private readonly IContainerCommandsFactory _commandsFactory;
    private readonly IExecutionEnvironmentDataProvider _executionEnvironmentDataProvider;

    public ContainerCommandExecutor(
        IFileSystem fileSystem,
        ICommandExecutor commandExecutor,
        IContainerNameFactory containerNameFactory,
        IContainerCommandsFactory commandsFactory,
        IScanArgumentsProvider scanArgumentsProvider,
        IExecutionEnvironmentDataProvider executionEnvironmentDataProvider)
    {
        _fileSystem = fileSystem;
        _commandExecutor = commandExecutor;
        _containerNameFactory = containerNameFactory;
        _commandsFactory = commandsFactory;
        // Scan arguments are read once at construction, and their InternalExecutionId feeds both
        // the container name and the working-directory stripping.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _executionEnvironmentDataProvider = executionEnvironmentDataProvider;
    }

    /// <summary>
    /// Mutates the request it is given (Command and Root), so a caller should not expect the object
    /// unchanged afterwards or reuse it for another call.
    /// </summary>
    public async Task<CommandResult> ExecuteCommand(CommandRequest request,
        CommandExecutionTimeout? commandExecutionTimeout = default)
    {
        if (ShouldUseLocalCommandLine(request))
        {
            return await _commandExecutor.ExecuteCommand(request, commandExecutionTimeout);
        }

        // ReleaseName comes from ContainerInitializer's static state, so it is empty until that
        // component's Start has parsed Kubernetes output, and it stays empty in Docker mode.
        var containerName = _containerNameFactory.GetContainerName(
            request.ExecutionEnvironment,
            Container.ContainerManagement.ContainerInitializer.ReleaseName,
            _scanArguments.InternalExecutionId);

        // Must run before the exec command is built, so the request already carries the cd prefix
        // when InjectEnvironmentVariables is read.
        ChangeWorkingDirToRelativeDir(request);
        request.Command = _commandsFactory
            .CreateExecuteCommand(ContainerInitializer.Name, containerName, request.InjectEnvironmentVariables());
        request.Root = true;

        return await _commandExecutor.ExecuteCommand(request, commandExecutionTimeout);
    }

    public async Task<CommandResult> ExecuteCommandAndReadOutputFile(
        CommandRequest request, CommandExecutionTimeout? commandExecutionTimeout = default)
    {
        if (ShouldUseLocalCommandLine(request))
        {
            return await _commandExecutor.ExecuteCommandAndReadOutputFile(request, commandExecutionTimeout);
        }

        // GetTempFileName returns a full path and creates an empty file on the local host;
        // Path.Combine returns that rooted path unchanged, and the local file is deleted so that
        // only the path name is reused.
        var fileFullPath = _fileSystem.Path.Combine(_fileSystem.Path.GetTempPath(), _fileSystem.Path.GetTempFileName());
        _fileSystem.File.Delete(fileFullPath);
        // The redirect is appended before ExecuteCommand adds any cd prefix, so in "cd 'dir'; cmd
        // >> file" it binds only to the original command, and ">>" appends rather than truncates.
        request.Command = $"{request.Command} >> {fileFullPath}";
        var commandResult = await ExecuteCommand(request, commandExecutionTimeout);
        // On a non-zero exit the temp file is removed and the original result is returned, so no
        // cat is attempted.
        if (commandResult.ExitCode is not 0)
        {
            // The helper requests have an empty working directory, so no cd prefix is added, and
            // they run without the caller's timeout.
            await ExecuteCommand(new CommandRequest(string.Empty, $"rm -f {fileFullPath}", request.ExecutionEnvironment));
            return commandResult;
        }

        var readOutputFileResult =
            await ExecuteCommand(new CommandRequest(string.Empty, $"cat {fileFullPath}", request.ExecutionEnvironment));
        await ExecuteCommand(new CommandRequest(string.Empty, $"rm -f {fileFullPath}", request.ExecutionEnvironment));

        // On success the cat output, error and exit code are returned in place of the original
        // command's result.
        return readOutputFileResult.ExitCode is 0
            ? new CommandResult(readOutputFileResult.Output, readOutputFileResult.Error,
                readOutputFileResult.ExitCode)
            : readOutputFileResult;
    }

    /// <summary>
    /// Goes through the output-file path, so a container command is only reported successful if the
    /// cat that reads its output also succeeds.
    /// </summary>
    public async Task<bool> IsCommandSuccessfullyExecuted(CommandRequest request,
        CommandExecutionTimeout? commandExecutionTimeout = default)
    {
        var commandResult = await ExecuteCommandAndReadOutputFile(request, commandExecutionTimeout);
        return commandResult.Success;
    }

    private bool ShouldUseLocalCommandLine(CommandRequest request)
    {
        // there are some executions we don't need to execute inside a container
        // if PackageManagerImage is empty it means we haven't defined an environment with a package manager image
        return request.ExecutionEnvironment == ExecutionEnvironment.Default
               || string.IsNullOrWhiteSpace(
                   _executionEnvironmentDataProvider.GetPackageManagerImage(request.ExecutionEnvironment));
    }

    /// <summary>
    /// Example with execution id "abc": "/tmp/scans/abc/app/sub" becomes "app/sub" and the command
    /// becomes "cd 'app/sub'; cmd"; "/tmp/scans/abc" has no trailing slash, so only the second
    /// Replace matches, leaving "" and the command unchanged.
    /// </summary>
    private void ChangeWorkingDirToRelativeDir(CommandRequest request)
    {
        if (string.IsNullOrEmpty(request.WorkingDirectory))
        {
            return;
        }

        // Replace removes every occurrence of the prefix, not only a leading one.
        var workingDirectory =
            request.WorkingDirectory.Replace("/tmp/scans/" + _scanArguments.InternalExecutionId + "/",
                string.Empty);
        workingDirectory = workingDirectory.Replace("/tmp/scans/" + _scanArguments.InternalExecutionId,
            string.Empty);

        // Single quotes inside the path are closed, escaped and reopened, so "it's" becomes
        // 'it'\''s'.
        request.Command = workingDirectory.IsNullOrEmpty()
            ? $"{request.Command}"
            : $"cd '{workingDirectory.Replace("'", "'\\''")}'; {request.Command}";
    }
}
