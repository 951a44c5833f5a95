/*
 * Supplies settings for the Pip3 variant: an interpreter name that depends on the operating
 * system, "pip3 -V" as the installation check, and "2.3.1" as the GetPipDepTreeDefaultVersion
 * value.
 */
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Pip.CommandExecution;

internal sealed class Pip3ExecutableService : IPipExecutableService
{
    private readonly IOperatingSystemProvider _operatingSystemProvider;

    public Pip3ExecutableService(IOperatingSystemProvider operatingSystemProvider) => _operatingSystemProvider = operatingSystemProvider;

    /// <summary>
    /// Windows gets "python" and any other system gets "python3"; the provider is asked on every
    /// call, not once at construction.
    /// </summary>
    public string GetExecutable() => _operatingSystemProvider.IsWindows() ? "python" : "python3";

    public PythonVersion PythonVersion => PythonVersion.Pip3;

    public string GetInstallationVerificationCommand() => "pip3 -V";

    public string GetPipDepTreeDefaultVersion() => "2.3.1";
}
