/*
 * Picks a pip command executor for the first Python version in priority order whose toolchain
 * passes IsInstalled, or returns null when none does. With no execution environment but a base
 * directory and file paths, it derives one: it takes the first environment from
 * PipExecutionEnvironmentAnalyzer when partial results are enabled, otherwise the default. For
 * each version it finds the single matching executable service and hands it the environment only
 * if that environment suits the version. It then builds a PipCommandExecutor around that service
 * and tries it.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.EmbeddedResources;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using System.IO.Abstractions;

namespace Peldera.SourceResolver.Pip.CommandExecution;

internal sealed class PipCommandExecutorFactory : IPipCommandExecutorFactory
{
    private readonly IEnumerable<IPipExecutableService> _commandsProviders;
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IScanArgumentsProvider _scanArgumentsProvider;
    private readonly IScanArguments _scanArguments;
    private readonly ICommandExecutor _commandExecutor;
    private readonly IExtendedLogger _logger;
    private readonly IEmbeddedResourceProvider _embeddedResourceProvider;
    private readonly IFileSystem _fileSystem;
    private readonly IFeatureFlagsProvider _featureFlagsProvider;
    private readonly PipExecutionEnvironmentAnalyzer _executionEnvironmentAnalyzer;

    public PipCommandExecutorFactory(IEnumerable<IPipExecutableService> commandsProviders, IOperatingSystemProvider operatingSystemProvider, IScanArgumentsProvider scanArgumentsProvider, ICommandExecutor commandExecutor, IExtendedLogger logger, IEmbeddedResourceProvider embeddedResourceProvider, IFileSystem fileSystem, IFeatureFlagsProvider featureFlagsProvider, ICancellationTokenProvider cancellationTokenProvider)
    {
        _operatingSystemProvider = operatingSystemProvider;
        _scanArgumentsProvider = scanArgumentsProvider;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _commandsProviders = commandsProviders;
        _commandExecutor = commandExecutor;
        _logger = logger;
        _embeddedResourceProvider = embeddedResourceProvider;
        _fileSystem = fileSystem;
        _featureFlagsProvider = featureFlagsProvider;
        // The analyzer is built here from the same dependencies rather than injected.
        _executionEnvironmentAnalyzer = new PipExecutionEnvironmentAnalyzer(_fileSystem, _logger, scanArgumentsProvider, _featureFlagsProvider, cancellationTokenProvider);
    }
    
    public async Task<IPipCommandExecutor?> Create(ExecutionEnvironment executionEnvironment)
    {
        return await CreatePipCommandExecutor(executionEnvironment: executionEnvironment);
    }

    public async Task<IPipCommandExecutor?> Create(string? baseDirectory = null, IEnumerable<string>? relativeFilePaths = null, IEnumerable<PythonVersion>? versionsByPriority = null)
    {
        return await CreatePipCommandExecutor(null, baseDirectory, relativeFilePaths, versionsByPriority);
    }
    
    private async Task<IPipCommandExecutor?> CreatePipCommandExecutor(ExecutionEnvironment? executionEnvironment = null, string? baseDirectory = null, IEnumerable<string>? relativeFilePaths = null, IEnumerable<PythonVersion>? versionsByPriority = null)
    {
        // An environment is derived only when both baseDirectory and relativeFilePaths are given;
        // FirstOrDefault leaves it null if the analyzer returns none.
        if (executionEnvironment is null && baseDirectory != null && relativeFilePaths != null)
        {
            executionEnvironment = _scanArguments.ShouldResolvePartialResults
                ? (await _executionEnvironmentAnalyzer.GetExecutionEnvironment(relativeFilePaths, baseDirectory)).FirstOrDefault()
                : ExecutionEnvironment.Default;
        }

        // Without an explicit order, the version priority comes from a default PipResolveOptions.
        var versions = versionsByPriority != null ? versionsByPriority.ToArray() : new PipResolveOptions(nameof(PipRequirementsDependencyResolver), false).VersionsByPriority.ToArray();

        foreach (var resolveVersion in versions)
        {
            // Single throws if no service, or more than one, is registered for the version.
            var commands = _commandsProviders.Single(x => x.PythonVersion == resolveVersion);
            
            // An environment that does not suit the version is skipped, and the service keeps its
            // current one.
            if (executionEnvironment is not null && ValidExecutionEnvironment(resolveVersion, executionEnvironment))
                commands.ExecutionEnvironment = executionEnvironment;
            
            var pipCommandExecutor = new PipCommandExecutor(_operatingSystemProvider, _scanArgumentsProvider, commands, _commandExecutor, _logger, _embeddedResourceProvider, _fileSystem, _featureFlagsProvider);

            if (await pipCommandExecutor.IsInstalled())
            {
                return pipCommandExecutor;
            }
            
            _logger.Debug($"No installed tool was found for Python {resolveVersion}.");
        }

        return null;
    }
    
    /// <summary>
    /// Compares by reference against the static environment instances: Python2 accepts only
    /// PipPython27, Python3 accepts PipPython311, PipPython312 or PipPython313, and any other
    /// version accepts none.
    /// </summary>
    private static bool ValidExecutionEnvironment(PythonVersion version, ExecutionEnvironment executionEnvironment)
    {
        return version switch
        {
            PythonVersion.Python2 => ReferenceEquals(executionEnvironment, ExecutionEnvironment.PipPython27),
            PythonVersion.Python3 => ReferenceEquals(executionEnvironment, ExecutionEnvironment.PipPython311) || ReferenceEquals(executionEnvironment, ExecutionEnvironment.PipPython312) || ReferenceEquals(executionEnvironment, ExecutionEnvironment.PipPython313),
            _ => false
        };
    }
}
