using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CS = Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.PackageManagersDomain.ConfigurationManager;

/// <summary>
/// A special class flavor of IConfigurationManager
/// This class should only be used when the user did not provide a configuration file for managing the flow of the package manager
/// </summary>
[ExcludeFromCodeCoverage]
public sealed class EmptyConfigurationManager : IConfigurationManager
{
    public Task ApplyTransformations(string projectPath, IReadOnlyCollection<CS.ExecutionEnvironment> allExecutionEnvironments, IReadOnlyCollection<string> allConfigurationFiles)
        => Task.CompletedTask;

    public string GetPackageManagerConfigurationFile() => string.Empty;

    public string GetPackageManagerDirectory() => string.Empty;

    public IReadOnlyCollection<CS.ExecutionEnvironment> GetPackageManagerExecutionEnvironments() => Array.Empty<CS.ExecutionEnvironment>();
}
