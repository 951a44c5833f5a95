/*
 * Runs commands through an inner executor and then uploads a text record of each run to storage.
 * The record holds the working directory, command, exit code, output and error. ExecuteCommand and
 * ExecuteCommandAndReadOutputFile call the base decorator first and upload afterwards, so the
 * upload never affects what the command sees. IsCommandSuccessfullyExecuted goes through this
 * class's own ExecuteCommandAndReadOutputFile, so it uploads as well. Scan arguments are read
 * once, when the object is built.
 */
using DormeVia.Storage.Abstractions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using System.IO.Abstractions;

namespace Peldera.SourceResolver.CommandExecution.Decorators;

public sealed class WriteToS3 : WriteToS3Decorator
{
    private readonly IStorageClient _storageClient;
    private readonly IScanArguments _scanArguments;
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;

    public WriteToS3(IScanArgumentsProvider scanArgumentsProvider, ICommandExecutor commandExecutor,
        IStorageClient storageClient, IExtendedLogger logger, IFileSystem fileSystem) 
        : base(commandExecutor)
    {
        // Read once here; if the provider returns null, every later upload is skipped with a debug
        // message, but commands still run.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _storageClient = storageClient;
        _logger = logger;
        _fileSystem = fileSystem;
    }

    public override async Task<CommandResult> ExecuteCommand(CommandRequest request, CommandExecutionTimeout? commandExecutionTimeout = null)
    {
        var result = await base.ExecuteCommand(request, commandExecutionTimeout);

        await UploadFile(request.WorkingDirectory, request.Command, result);

        return result;
    }

    public override async Task<CommandResult> ExecuteCommandAndReadOutputFile(CommandRequest request, CommandExecutionTimeout? commandExecutionTimeout = null)
    {
        var result = await base.ExecuteCommandAndReadOutputFile(request, commandExecutionTimeout);

        await UploadFile(request.WorkingDirectory, request.Command, result);

        return result;
    }

    public override async Task<bool> IsCommandSuccessfullyExecuted(CommandRequest request, CommandExecutionTimeout? commandExecutionTimeout = null)
    {
        // Calls this class's override rather than the base method, so the success check also
        // produces an upload, and the inner executor's own IsCommandSuccessfullyExecuted is never
        // reached.
        var commandSuccessfullyExecuted = (await ExecuteCommandAndReadOutputFile(request, commandExecutionTimeout)).Success;

        return commandSuccessfullyExecuted;
    }

    private async Task UploadFile(string workingDirectory, string command, CommandResult processOutput)
    {
        if (_scanArguments == null)
        {
            _logger.Debug($"Cannot upload {command} result because {nameof(_scanArguments)} are not initialized");
            return;
        }

        var content =
            $"Working Directory: {workingDirectory}\nCommand: {command}\nExit Code: {processOutput.ExitCode}\nOutput:\n{processOutput.Output}\nError:\n{processOutput.Error}"
                .ToStream();

        var scanId = _scanArguments.ScanId;
        // A fresh GUID per call keeps repeated runs of the same command within one scan from
        // writing to the same key.
        var fileName = $"{Guid.NewGuid()}.txt";
        // For scan id 42 this gives "42/command-execution/<guid>.txt", with the separator taken
        // from the injected file system.
        var outputPath = _fileSystem.Path.Combine(scanId.ToString(), "command-execution", fileName);

        _logger.Info($"Wrote command: {command} information to: {outputPath}");
        try
        {
            await _storageClient.UploadStreamAsync(content, outputPath, isPublic: false);
        }
        catch (Exception ex)
        {
            // Not rethrown, so a storage failure leaves the already obtained command result to be
            // returned to the caller.
            _logger.Warning($"Failed to upload file: {ex.Message}", ex);
        }
    }
}
