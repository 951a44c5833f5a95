/*
 * Removes docker containers, docker images and directories by running "docker rm -f", "docker rmi
 * -f" and "rm -r" through the command line service with only PATH in the environment. Each call
 * captures the output and throws ImageResolutionException on a non-zero exit code, so a failed
 * removal stops the caller. Arguments are quoted before being placed on the command line, but the
 * log and error messages show them unquoted.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.CommandLineExecution.Abstractions;
using ImageResolver.BusinessLogic.Exceptions;

namespace ImageResolver.BusinessLogic.Cleanup;

public class CleanupService : ICleanupService
{
    private readonly IExtendedLogger _logger;
    private readonly ICommandLineService _commandLineService;
    private readonly Dictionary<string, string> _environmentVariables;

    public CleanupService(ICommandLineService commandLineService, IExtendedLogger logger)
    {
        _commandLineService = commandLineService;
        _logger = logger;
        // PATH is read once at construction, so later changes to the process environment are not
        // seen.
        _environmentVariables = new Dictionary<string, string>()
        {
            {"PATH", Environment.GetEnvironmentVariable("PATH")!}
        };
    }

    public void DeleteContainer(string workingDir, string containerName)
    {
        _logger.Info($"running docker rm {containerName} inside of {workingDir}");
        
        ProcessOutput result = _commandLineService.ExecuteProcess(workingDir, "docker",
            $"rm -f {QuoteArgument(containerName)}", ProcessCapture.Both(),
            _environmentVariables);
        
        if (result.ExitCode != 0)
        {
            throw new ImageResolutionException(
                $"Failed running docker rm {containerName}. Output: {result.Output}");
        }
    }

    public void DeleteImage(string workingDir, string image)
    {
        _logger.Info($"running docker rmi -f {image} inside of {workingDir}");

        ProcessOutput result = _commandLineService.ExecuteProcess(workingDir, "docker",
            $"rmi -f {QuoteArgument(image)}", ProcessCapture.Both(), _environmentVariables);

        if (result.ExitCode != 0)
        {
            throw new ImageResolutionException(
                $"Failed running docker rmi -f {image}. Output: {result.Output}");
        }
    }

    public void DeleteDirectory(string workingDir, string path)
    {
        _logger.Info($"running rm -r {path} inside of {workingDir}");

        // The -r flag removes the directory recursively.
        ProcessOutput result = _commandLineService.ExecuteProcess(workingDir, "rm",
            $"-r {QuoteArgument(path)}", ProcessCapture.Both(), _environmentVariables);

        if (result.ExitCode != 0)
        {
            throw new ImageResolutionException(
                $"Failed running rm -r {path}. Output: {result.Output}");
        }
    }

    private static string QuoteArgument(string value)
    {
        // A null or empty value becomes an empty string without quotes, so the command gets no
        // operand and then fails on its exit code.
        if (string.IsNullOrEmpty(value))
        {
            return value ?? string.Empty;
        }

        // Wraps the value in double quotes and escapes embedded quotes, so a"b becomes "a\"b".
        return $"\"{value.Replace("\"", "\\\"")}\"";
    }
}
