/*
 * Higher-level Gradle operations over a working directory and execution environment: an
 * installation check, dependency resolution for the whole build or for one module, build-file
 * retrieval, and project listing; useWrapper defaults to false everywhere except IsInstalled,
 * which requires it.
 */
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Gradle.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Gradle.Services;

public interface IGradleService
{
    Task<GradleInstallationStatus> IsInstalled(string workingDirectory, bool useWrapper,
        ExecutionEnvironment executionEnvironment);

    Task<DependencyServiceResolutionResult<IGradleTextTreeRow>> ResolveDependencies(string workingDirectory,
        ExecutionEnvironment executionEnvironment, bool useWrapper = false);

    /// <summary>
    /// Same result type as ResolveDependencies, limited to the named module.
    /// </summary>
    Task<DependencyServiceResolutionResult<IGradleTextTreeRow>> ResolveModuleDependencies(string workingDirectory,
        string moduleName, ExecutionEnvironment executionEnvironment, bool useWrapper = false);

    /// <summary>
    /// Needs both the working and the project directory plus the module name, and yields the build
    /// file as one string.
    /// </summary>
    Task<string> GetBuildFile(string workingDirectory, string projectDirectory, string moduleName,
        ExecutionEnvironment executionEnvironment,
        bool useWrapper = false);

    Task<IEnumerable<string>> GetGradleProjects(string workingDirectory,
        ExecutionEnvironment executionEnvironment, bool useWrapper = false);
}
