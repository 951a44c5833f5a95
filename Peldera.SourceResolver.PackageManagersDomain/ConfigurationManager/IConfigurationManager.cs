/*
 * Applies transformations to a project given every execution environment and configuration file.
 * It also exposes the package manager's configuration file, its directory and its own execution
 * environments.
 */
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.PackageManagersDomain.ConfigurationManager;

public interface IConfigurationManager
{
    Task ApplyTransformations(string projectPath, IReadOnlyCollection<ExecutionEnvironment> allExecutionEnvironments, IReadOnlyCollection<string> allConfigurationFiles);

    string GetPackageManagerConfigurationFile();

    string GetPackageManagerDirectory();
    
    IReadOnlyCollection<ExecutionEnvironment> GetPackageManagerExecutionEnvironments();
}
