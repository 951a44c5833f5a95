using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

public interface IExecutionEnvironmentAnalyzer
{
    /// <summary>
    /// Returns the execution environment for each given relative path
    /// </summary>
    /// <param name="relativeFilePaths">relative paths for given files</param>
    /// <param name="baseDirectory">base folder for all given paths</param>
    Task<IEnumerable<ExecutionEnvironment>> GetExecutionEnvironment(IEnumerable<string> relativeFilePaths,
        string baseDirectory);
}
