/*
 * Wraps a command executor so each command run is also uploaded to storage as a text record
 * holding the working directory, command, exit code, standard output and error output. Both
 * execute methods first run the command through the base class, which forwards it to the wrapped
 * executor. They then upload the record and return the result unchanged. The upload is skipped
 * when no scan arguments are available, and upload exceptions are caught and logged as warnings.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Threading.Tasks;
using CxSca.Storage.Abstractions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.CommandExecution.Decorators;

public sealed class WriteToS3 : WriteToS3Decorator
{
    private readonly IStorageClient _storageClient;
    private readonly IScanArguments _scanArguments;
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;
    public WriteToS3(
        IScanArgumentsProvider scanArgumentsProvider,
        ICommandExecutor commandExecutor,
        IStorageClient storageClient,
        IExtendedLogger logger,
        IFileSystem fileSystem) : base(commandExecutor)
    {
        // Scan arguments are read once, here. If the provider returns null, every upload made by
        // this instance is skipped.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _storageClient = storageClient;
        _logger = logger;
        _fileSystem = fileSystem;
    }

    public override async Task<CommandResult> ExecuteCommand(CommandRequest request)
    {
        var result = await base.ExecuteCommand(request);
        await UploadFile(request.WorkingDirectory, request.Command, result);
        return result;
    }

    public override async Task<CommandResult> ExecuteCommandAndReadOutputFile(CommandRequest request)
    {
        var result = await base.ExecuteCommandAndReadOutputFile(request);
        await UploadFile(request.WorkingDirectory, request.Command, result);
        return result;
    }

    public override async Task<bool> IsCommandSuccessfullyExecuted(CommandRequest request)
    {
        // This calls this class's own override, so the run is uploaded too. Success comes from the
        // result and not from the wrapped executor's own success check.
        var result = await ExecuteCommandAndReadOutputFile(request);
        return result.Success;
    }

    private async Task UploadFile(string workingDirectory, string command, CommandResult processOutput)
    {
        if (_scanArguments is null)
        {
            _logger.Debug($"Cannot upload {command} result because {nameof(_scanArguments)} are not initialized");
            return;
        }

        Stream commandOutput =
            $"Working Directory: {workingDirectory}\nCommand: {command}\nExit Code: {processOutput.ExitCode}\nOutput:\n{processOutput.Output}\nError:\n{processOutput.Error}"
                .ToStream();

        Guid scanId = _scanArguments.ScanId;
        // A fresh GUID per call gives each command run its own object under the scan id, such as
        // "<scanId>/command-execution/<guid>.txt". Repeated identical commands therefore never
        // overwrite each other.
        string fileName = $"{Guid.NewGuid()}.txt";
        string fullPath = _fileSystem.Path.Combine(scanId.ToString(), "command-execution", fileName);
        
        // This is logged before the upload is attempted, so it appears even when the upload then
        // fails.
        _logger.Info($"Wrote command: {command} information to: {fullPath}");
        try
        {
            await _storageClient.UploadStreamAsync(commandOutput, fullPath);
        }
        catch (Exception ex)
        {
            _logger.Warning($"Failed to upload file: {ex.Message}", ex);
        }
    }
}
