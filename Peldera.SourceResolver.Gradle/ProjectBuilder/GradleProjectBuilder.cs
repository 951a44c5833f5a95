/*
 * Builds a GradleProject by asking the Gradle service for the project list of projectDirectory
 * joined with basePath. It then fills a map from module name to manifest path and passes that map
 * to the base class's ManageModules. Modules for which UseModule is false are recorded with an
 * empty path. The rest go through TryAddModuleManifestFile. Any failure yields Maybe None:
 * FetchGradleProjectsException is logged as a warning and any other exception as an error.
 */
using System.IO.Abstractions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Gradle.Exceptions;
using Peldera.SourceResolver.Gradle.Services;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Gradle.ProjectBuilder;

public sealed class GradleProjectBuilder : BaseProjectBuilder
{
    public GradleProjectBuilder(IGradleService gradleService, IScanArgumentsProvider scanArgumentsProvider, IExtendedLogger logger) : base(gradleService, scanArgumentsProvider, logger)
    {
    }
    
    /// <summary>
    /// Order is 0 here and 1 in ManualProjectBuilder.
    /// </summary>
    public override int Order => 0;

    public override async Task<Maybe<GradleProject>> GetProjectModules(string projectDirectory, string basePath, string settingsPath, ExecutionEnvironment executionEnvironment, bool useWrapper = false)
    {
        try
        {
            // The joined path is the directory Gradle is run in. The bare projectDirectory is also
            // passed to the base-class helpers as the project root.
            var workingDirectory = Path.Join(projectDirectory, basePath);
            
            var gradleProjects = await GradleService.GetGradleProjects(
                workingDirectory,
                executionEnvironment,
                useWrapper);

            var modules = new Dictionary<string, string>();
            
            foreach (var m in gradleProjects)
            {
                if (UseModule(m))
                {
                    await TryAddModuleManifestFile(projectDirectory, workingDirectory, useWrapper, m, modules,
                        executionEnvironment);    
                }
                else
                {
                    modules[m] = string.Empty;
                }
            }

            return (await ManageModules(projectDirectory, useWrapper, workingDirectory, modules, executionEnvironment)).ToMaybe();
        }
        catch (FetchGradleProjectsException x)
        {
            Logger.Warning(x.Message, x);
            return Maybe<GradleProject>.None;
        }
        catch (Exception x)
        {
            Logger.Error("Unexpected exception occured while building project.", x);
            return Maybe<GradleProject>.None;
        }
    }
}
