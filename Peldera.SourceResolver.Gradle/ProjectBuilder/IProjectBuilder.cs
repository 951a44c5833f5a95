/*
 * Tries to produce a GradleProject for a directory and settings path, wrapped in Maybe for the
 * no-result case; Order exposes an integer ordering.
 */
using Peldera.Infra;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Gradle.ProjectBuilder;

public interface IProjectBuilder
{
    Task<Maybe<GradleProject>> GetProjectModules(string projectDirectory, string basePath, string settingsPath, ExecutionEnvironment executionEnvironment, bool useWrapper = false);

    int Order { get; }
}
