/*
 * Runs Ant through the shared command executor. The version check reports availability, and report
 * generation builds an ant command for a build file, runs it in that file's folder with optional
 * proxy settings in the environment, and throws when it exits non-zero. Scan arguments are read
 * once in the constructor, so proxy settings and extra arguments are fixed for the instance's
 * lifetime.
 */
using Peldera.Infra;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Ivy.Proxy;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

namespace Peldera.SourceResolver.Ivy.CommandExecutor;

public sealed class IvyCommandExecutor : IIvyCommandExecutor
{
    /// <summary>
    /// Placeholders are the build file name, the target name and the extra Ivy scan arguments; a
    /// missing extra argument formats as empty text.
    /// </summary>
    private const string BuildCommand = "ant -file {0} {1} {2}";
    private const string CheckAvailable = "ant -version";
    private readonly ICommandExecutor _commandExecutor;
    private readonly IIvyProxyBuilder _proxyBuilder;
    private readonly IScanArguments _scanArguments;
    public IvyCommandExecutor(ICommandExecutor commandExecutor, IIvyProxyBuilder proxyBuilder, IScanArgumentsProvider scanArgumentsProvider)
    {
        _commandExecutor = commandExecutor;
        _proxyBuilder = proxyBuilder;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    public Task<bool> IsIvyAvailable()
    {
        return _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest(CheckAvailable));
    }

    public async Task GenerateReportFiles(string baseDirectory, string buildFileRelativePath)
    {
        await ExecuteGenerateReportFiles(baseDirectory, buildFileRelativePath, Constants.ReportGenerationTargetName);
    }
    
    public async Task GenerateReportFiles(string baseDirectory, string buildFileRelativePath, string reportGenerationTargetName)
    {
        await ExecuteGenerateReportFiles(baseDirectory, buildFileRelativePath, reportGenerationTargetName);
    }

    private async Task ExecuteGenerateReportFiles(string baseDirectory, string buildFileRelativePath,
                                                  string reportGenerationTargetName)
    {
        // For base "/src" and "mod/build.xml" this gives "/src/mod"; a bare "build.xml" has an
        // empty directory part, so the base directory itself is used.
        var path = Path.Combine(baseDirectory, Path.GetDirectoryName(buildFileRelativePath) ?? "");
        var proxyEnvironments = _proxyBuilder.GetProxy(_scanArguments.Proxies);
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Ivy, out var additionalScanArguments);

        var buildCommand = string.Format(BuildCommand, Path.GetFileName(buildFileRelativePath), reportGenerationTargetName, additionalScanArguments);
        // Environment variables are passed only when the proxy builder produced some.
        var executionResult = proxyEnvironments.IsNullOrEmpty() ? await _commandExecutor.ExecuteCommand(new CommandRequest(path, buildCommand))
                            : await _commandExecutor.ExecuteCommand(new CommandRequest(path, buildCommand, proxyEnvironments));
        // A non-zero exit aborts with the command's error and output attached.
        if (executionResult.ExitCode != 0)
        {
            throw new InstallDependenciesFailureException(
                $"Failed to run \"{buildCommand}\" command", ResolvingModuleType.Ivy, BuildCommand,
                executionResult.Error, executionResult.Output);
        }
    }
}
