/*
 * Turns an image into a tar file in the working directory by running three udocker commands in
 * sequence: pull, create a named container, then export that container. The container id printed
 * by create is what export is told to write out. Each step throws ImageResolutionException on a
 * non-zero exit code, and any failure stops the steps that follow. All the work runs
 * synchronously, and the result is wrapped in a completed task. Every command shares one
 * environment that holds only PATH.
 */
using ImageResolver.BusinessLogic.Exceptions;
using Peldera.CommandLineExecution.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;

namespace ImageResolver.BusinessLogic.Udocker;

public class UdockerCommandExecutor : IUdockerCommandExecutor
{
    private readonly ICommandLineService _commandLineService;
    private readonly Dictionary<string, string> _environmentVariables;
    private readonly IExtendedLogger _logger;


    public UdockerCommandExecutor(ICommandLineService commandLineService, IExtendedLogger logger)
    {
        _commandLineService = commandLineService;
        _logger = logger;
        _environmentVariables = new Dictionary<string, string>
        {
            { "PATH", Environment.GetEnvironmentVariable("PATH") }
        };
    }

    /// <summary>
    /// Returns the tar file name relative to workingDirectory, not a full path.
    /// </summary>
    public Task<string> ExecuteUdockerCommand(string workingDirectory, string image, string containerName, bool retrieveOutput = false)
    {
        // With retrieveOutput false the pull captures nothing, so result.Output in its failure
        // message may be empty.
        PullImage(workingDirectory, image, retrieveOutput);

        var containerId = CreateContainer(workingDirectory, image, retrieveOutput, containerName);

        return Task.FromResult(ExportToZip(workingDirectory, retrieveOutput, containerName, containerId));
    }

    private void PullImage(string workingDirectory, string image, bool retrieveOutput)
    {
        _logger.Info($"Executing `udocker pull {image}` in {nameof(workingDirectory)}={workingDirectory}");

        ProcessOutput result = _commandLineService.ExecuteProcess(workingDirectory,
                                                                  "udocker",
                                                                  $"pull {QuoteArgument(image)}",
                                                                  retrieveOutput ? ProcessCapture.Both() : default,
                                                                  _environmentVariables, timeout: 10);

        if (result.ExitCode != 0)
        {
            throw new ImageResolutionException($"Failed running udocker pull {image}. Output: {result.Output}");
        }
    }
    
    /// <summary>
    /// Output is always captured here, whatever retrieveOutput says, because the container id is
    /// read from standard output.
    /// </summary>
    private string CreateContainer(string workingDirectory, string image, bool retrieveOutput, string containerName)
    {
        _logger.Info($"Executing `udocker create --name={containerName} {image}` in {nameof(workingDirectory)}={workingDirectory}");
        
        ProcessOutput result = _commandLineService.ExecuteProcess(workingDirectory,
            "udocker",
            $"create --name={QuoteArgument(containerName)} {QuoteArgument(image)}",
            ProcessCapture.Both(),
            _environmentVariables, timeout: 10);
        
        if (result.ExitCode != 0)
        {
            throw new ImageResolutionException(
                $"Failed running udocker create --name={containerName} {image}. Output: {result.Output}");
        }

        // Trimming strips the trailing newline and spaces so the id can be passed to export as it
        // is.
        return result.Output.Trim();
    }

    /// <summary>
    /// retrieveOutput is not used in naming the file. For containerName "app", the command is
    /// export -o "app.tar" "&lt;id&gt;", and "app.tar" is returned.
    /// </summary>
    private string ExportToZip(string workingDirectory, bool retrieveOutput, string containerName, string containerId)
    {
        _logger.Info($"Executing `udocker export -o {containerName}.tar {containerId}` in {nameof(workingDirectory)}={workingDirectory}");
        
        ProcessOutput result = _commandLineService.ExecuteProcess(workingDirectory,
            "udocker",
            $"export -o {QuoteArgument($"{containerName}.tar")} {QuoteArgument(containerId)}",
            retrieveOutput ? ProcessCapture.Both() : default,
            _environmentVariables, timeout: 10);
        
        if (result.ExitCode != 0)
        {
            throw new ImageResolutionException(
                $"Failed running udocker export -o {containerName}.tar {containerId}. Output: {result.Output}");
        }

        return $"{containerName}.tar";
    }

    /// <summary>
    /// Same quoting as the syft executor: the value goes in double quotes, inner quotes get a
    /// backslash, and null gives an empty quoted string.
    /// </summary>
    private static string QuoteArgument(string? value) =>
        $"\"{value?.Replace("\"", "\\\"")}\"";
}
