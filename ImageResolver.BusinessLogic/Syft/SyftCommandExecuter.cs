/*
 * Runs the syft command-line tool through the command-line service, pulling the image with docker
 * first unless told not to. Both calls share one environment that holds only PATH. A non-zero exit
 * code from either command throws ImageResolutionException with the process error output.
 * IsSyftInstalled reports availability as a boolean and never throws.
 */
using ImageResolver.BusinessLogic.Exceptions;
using Peldera.CommandLineExecution.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;

namespace ImageResolver.BusinessLogic.Syft;

public class SyftCommandExecuter : ISyftCommandExecuter
{
    private readonly IExtendedLogger _logger;
    private readonly ICommandLineService _commandLineService;
    /// <summary>
    /// Built once in the constructor, so later changes to the process PATH are not seen by these
    /// commands.
    /// </summary>
    private readonly Dictionary<string, string> _environmentVariables;

    public SyftCommandExecuter(IExtendedLogger logger, ICommandLineService commandLineService)
    {
        _logger = logger;
        _commandLineService = commandLineService;
        _environmentVariables = new Dictionary<string, string>
        {
            { "PATH", Environment.GetEnvironmentVariable("PATH") }
        };
    }
    
    public ProcessOutput ExecuteSyftCommand(string workingDirectory, string args, string image, bool retrieveOutput = false, bool pullImage = true)
    {
        // If the pull fails it throws, so syft is never started for that image.
        if (pullImage)
        {
            PullImage(workingDirectory, image);
        }
        _logger.Info($"Executing `syft {args}` in {nameof(workingDirectory)}={workingDirectory}");

        ProcessOutput result = _commandLineService.ExecuteProcess(workingDirectory,
                                                                  "syft",
                                                                  args,
                                                                  retrieveOutput ? ProcessCapture.Both() : default,
                                                                  _environmentVariables, timeout: 10);

        if (result.ExitCode != 0)
        {
            throw new ImageResolutionException($"Failed running syft {args}. Error Output: {result.Error}");
        }

        return result;
    }
    
    public bool IsSyftInstalled(string workingDirectory)
    {
        _logger.Info($"Executing `syft version` in {nameof(workingDirectory)}={workingDirectory}");

        // The version check runs with default capture because only the exit code is read.
        try
        {
            ProcessOutput result = _commandLineService.ExecuteProcess(workingDirectory,
                "syft",
                "--version",
                default(ProcessCapture),
                _environmentVariables, timeout: 10);

            return result.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    private void PullImage(string workingDirectory, string image)
    {
        _logger.Info($"Executing `docker pull {image}` in {nameof(workingDirectory)}={workingDirectory}");

        ProcessOutput result = _commandLineService.ExecuteProcess(workingDirectory,
            "docker",
            $"pull {QuoteArgument(image)}",
            ProcessCapture.Both(),
            _environmentVariables, timeout: 10);

        if (result.ExitCode != 0)
        {
            throw new ImageResolutionException($"Failed running docker pull {image}. Error Output: {result.Error}");
        }
    }

    /// <summary>
    /// Wraps the value in double quotes and escapes inner quotes with a backslash. For example, a"b
    /// becomes "a\"b", and null becomes an empty quoted string.
    /// </summary>
    private static string QuoteArgument(string? value) =>
        $"\"{value?.Replace("\"", "\\\"")}\"";
}
