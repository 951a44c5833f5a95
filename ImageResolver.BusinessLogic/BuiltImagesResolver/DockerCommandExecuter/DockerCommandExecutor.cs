/*
 * Runs docker commands through the command line service with only PATH in the environment. A
 * non-zero exit code becomes an ImageResolutionException carrying the process output.
 */
using ImageResolver.BusinessLogic.Exceptions;
using Peldera.CommandLineExecution.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;

namespace ImageResolver.BusinessLogic.BuiltImagesResolver.DockerCommandExecuter;

public class DockerCommandExecutor : IDockerCommandExecutor
{
    private readonly IExtendedLogger _logger;
    private readonly ICommandLineService _commandLineService;
    private readonly Dictionary<string, string> _environmentVariables;

    public DockerCommandExecutor(IExtendedLogger logger, ICommandLineService commandLineService)
    {
        _logger = logger;
        _commandLineService = commandLineService;
        // PATH is read once at construction, so later changes to the process environment are not
        // seen.
        _environmentVariables = new Dictionary<string, string>()
        {
            {"PATH", Environment.GetEnvironmentVariable("PATH")!}
        };
    }

    public ProcessOutput ExecuteDockerCommand(string workingDirectory, string args,
        bool retrieveOutput = false)
    {
        _logger.Info($"Executing `docker {args}` in {nameof(workingDirectory)}={workingDirectory}");
     
        // Callers that need the Output text must pass retrieveOutput true, because otherwise a
        // default ProcessCapture is used.
        ProcessOutput output = _commandLineService.ExecuteProcess(workingDirectory,"docker", args,
            retrieveOutput ? ProcessCapture.Both() : new ProcessCapture(), _environmentVariables); 

        if (output.ExitCode != 0)
        {
            throw new ImageResolutionException($"Failed running docker {args}. Output: {output.Output}");
        }
        
        return output;
    }
}
