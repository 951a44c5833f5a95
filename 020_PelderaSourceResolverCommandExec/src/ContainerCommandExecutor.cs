/*
 * Decorates the inner command executor so that a request whose execution environment has a package
 * manager image runs inside a container. Default environments, and those with no image, go
 * straight to the inner executor unchanged. For container runs the request is changed in place: a
 * cd into the path relative to the scan folder is prefixed, environment variables are injected,
 * the factory wraps the text in a docker or kubectl exec line, and Root is set before the inner
 * executor runs it. Output capture redirects stdout to a temp path, then reads and removes it with
 * further container calls through ExecuteCommand.
 */
using System.IO.Abstractions;
using Peldera.Infra;
using Peldera.SourceResolver.CommandExecution.Container.CommandsFactory;
using Peldera.SourceResolver.CommandExecution.Container.ContainerManagement;
using Peldera.SourceResolver.CommandExecution.Local;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.CommandExecution.Container;

public sealed class ContainerCommandExecutor(
    IFileSystem fileSystem,
    ICommandExecutor commandExecutor,
    IContainerCommandsFactory commandsFactory,
    IScanArgumentsProvider scanArgumentsProvider,
    IExecutionEnvironmentDataProvider executionEnvironmentDataProvider) : ICommandExecutor
{
    private readonly IFileSystem _fileSystem = fileSystem;
    /// <summary>
    /// Scan arguments are read once at construction; InternalExecutionId feeds both the container
    /// name and the scan path prefix stripped from working directories.
    /// </summary>
    private readonly IScanArguments _scanArguments = scanArgumentsProvider.GetScanArguments();

    public async Task<CommandResult> ExecuteCommand(CommandRequest request)
    {
        if (ShouldUseLocalCommandLine(request))
        {
            return await commandExecutor.ExecuteCommand(request);
        }

        var containerName = request.ExecutionEnvironment.GetContainerName(ContainerInitializer.ReleaseName, _scanArguments.InternalExecutionId);

        // The cd prefix must be added before the factory call, because the factory quotes the
        // whole text as one bash -c argument run inside the container.
        ChangeWorkingDirToRelativeDir(request);

        request.Command = commandsFactory.CreateExecuteCommand(containerName, request.InjectEnvironmentVariables());
        request.Root = true;

        return await commandExecutor.ExecuteCommand(request);
    }

    public async Task<CommandResult> ExecuteCommandAndReadOutputFile(CommandRequest request)
    {
        if (ShouldUseLocalCommandLine(request))
        {
            return await commandExecutor.ExecuteCommandAndReadOutputFile(request);
        }

        // GetTempFileName creates an empty local file; it is deleted at once so that only its
        // unique path is kept, to be written inside the container.
        var fileFullPath = _fileSystem.Path.Combine(_fileSystem.Path.GetTempPath(), _fileSystem.Path.GetTempFileName());
        _fileSystem.File.Delete(fileFullPath);

        // The redirect becomes part of the bash -c text, so the file is written in the container;
        // stderr still reaches the result.
        request.Command = request.Command + " >> " + fileFullPath;

        var result = await ExecuteCommand(request);

        // ReSharper disable once InvertIf because code is more readable this way
        if (result.ExitCode != 0)
        {
            // On failure the file is removed, the rm result is ignored, and the original failing
            // result is returned.
            await ExecuteCommand(new CommandRequest(string.Empty, "rm -f " + fileFullPath, request.ExecutionEnvironment));
            return result;
        }

        // These requests have an empty working directory, so no cd is prefixed; the rm result is
        // ignored.
        var readOutputFileResult = await ExecuteCommand(new CommandRequest(string.Empty, "cat " + fileFullPath, request.ExecutionEnvironment));
        await ExecuteCommand(new CommandRequest(string.Empty, "rm -f " + fileFullPath, request.ExecutionEnvironment));

        // On success the result is rebuilt from the cat output, error and exit code; on failure
        // the cat result is returned as is.
        return readOutputFileResult.ExitCode == 0
            ? new CommandResult(readOutputFileResult.Output, readOutputFileResult.Error, readOutputFileResult.ExitCode)
            : readOutputFileResult;
    }

    public async Task<bool> IsCommandSuccessfullyExecuted(CommandRequest request)
    {
        var result = await ExecuteCommandAndReadOutputFile(request);

        return result.Success;
    }

    /// <summary>
    /// GetPackageManagerImage returns empty for environments outside its switch, so those commands
    /// always run locally.
    /// </summary>
    private bool ShouldUseLocalCommandLine(CommandRequest request)
    {
        return request.ExecutionEnvironment == ExecutionEnvironments.ExecutionEnvironment.Default ||
               string.IsNullOrWhiteSpace(
                   executionEnvironmentDataProvider.GetPackageManagerImage(request.ExecutionEnvironment));
    }

    private void ChangeWorkingDirToRelativeDir(CommandRequest request)
    {
        if (string.IsNullOrEmpty(request.WorkingDirectory))
        {
            return;
        }

        // Example with id 42: "/tmp/scans/42/app/sub" becomes "app/sub"; the second Replace turns
        // the bare root "/tmp/scans/42" into "".
        var relativeWorkingDirectory = request.WorkingDirectory.Replace($"/tmp/scans/{_scanArguments.InternalExecutionId}/", string.Empty);
        relativeWorkingDirectory = relativeWorkingDirectory.Replace($"/tmp/scans/{_scanArguments.InternalExecutionId}", string.Empty);

        // An empty relative path leaves the command as is, with null becoming ""; because of the
        // semicolon, the command still runs if cd fails.
        request.Command = relativeWorkingDirectory.IsNullOrEmpty() ? request.Command ?? "" : $"cd {relativeWorkingDirectory.WrapWithSingleQuotes()}; {request.Command}";
    }
}
