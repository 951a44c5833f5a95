/*
 * Supplies Python 3 settings for pip commands. The executable is chosen from the operating system
 * and the cloud flag, and the execution environment from a feature flag read once at construction.
 */
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.Pip.CommandExecution
{
  internal sealed class Pip3ExecutableService(
    IOperatingSystemProvider operatingSystemProvider,
    ISourceResolverConfiguration configuration,
    IFeatureFlagsProvider featureFlagsProvider) : IPipExecutableService
  {
    private readonly IOperatingSystemProvider _operatingSystemProvider = operatingSystemProvider;
    private readonly bool _isCloud = configuration.IsCloud;

    /// <summary>
    /// Set once when the service is built: PipPython313 when LanguageVersionsEnable is on,
    /// otherwise PipPython311. Callers may overwrite it through the setter.
    /// </summary>
    public ExecutionEnvironment ExecutionEnvironment { get; set; } = featureFlagsProvider.GetFeatureFlags().LanguageVersionsEnable
      ? ExecutionEnvironment.PipPython313
      : ExecutionEnvironment.PipPython311;

    /// <summary>
    /// Yields "python3" only on a non-Windows, non-cloud run; Windows or cloud gets "python". The
    /// verification command below reuses this choice.
    /// </summary>
    public string GetExecutable() => !_operatingSystemProvider.IsWindows() && !_isCloud ? "python3" : "python";

    public PythonVersion PythonVersion => PythonVersion.Python3;

    public string GetInstallationVerificationCommand() => GetExecutable() + " -m pip -V";

    public string GetPipDepTreeDefaultVersion() => "2.3.1";

    public string GetGraphvizDefaultVersion() => "0.20.1";
  }
}
