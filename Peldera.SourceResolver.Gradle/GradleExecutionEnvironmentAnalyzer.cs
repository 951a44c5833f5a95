/*
 * Chooses which execution environments a Gradle scan should run in, based on the build files
 * found, feature flags, the requested Java version and the Gradle wrapper's version.
 * GetExecutionEnvironment first filters the paths down to Gradle build files and returns an empty
 * result if there are none. Feature flags then pick one of three routes: a Java-version mapping, a
 * fixed JDK 17 answer, or a check of the wrapper in each build directory. AddExecutionEnvironment
 * logs each pick as it is added.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Gradle.Models;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;

namespace Peldera.SourceResolver.Gradle;

[ExcludeFromCodeCoverage]
internal sealed class GradleExecutionEnvironmentAnalyzer : IExecutionEnvironmentAnalyzer
{
    private readonly IFileSystem _fileSystem;
    private readonly IFeatureFlags _featureFlags;
    private readonly IExtendedLogger _logger;
    private readonly GradleWrapperUtil _util;
    private readonly IScanArguments _scanArguments;

    public GradleExecutionEnvironmentAnalyzer(
        IFileSystem                 fileSystem,
        IExtendedLogger             logger,
        IFeatureFlagsProvider       featureFlagsProvider,
        IScanArgumentsProvider      scanArgumentsProvider)
    {
        // Flags and scan arguments are fetched once here and reused by every later call.
        _featureFlags            = featureFlagsProvider.GetFeatureFlags();
        _util                    = new GradleWrapperUtil(fileSystem);  
        _fileSystem              = fileSystem;
        _logger                  = logger;
        _scanArguments           = scanArgumentsProvider.GetScanArguments();
    }

    public Task<IEnumerable<ExecutionEnvironment>> GetExecutionEnvironment(IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var executionEnvironments = new List<ExecutionEnvironment>();
        List<string> gradleFiles;

        try
        {
            // File names are lower-cased before comparing, so BUILD.gradle or Build.Gradle.KTS
            // also match; the directory part of the path is ignored.
            gradleFiles = relativeFilePaths.Where(s => _fileSystem.Path.GetFileName(s).ToLower().Equals("build.gradle") || _fileSystem.Path.GetFileName(s).ToLower().Equals("build.gradle.kts")).ToList();

            if (!gradleFiles.Any())
            {
                return Enumerable.Empty<ExecutionEnvironment>().ToTask();
            }
        }
        catch (Exception ex)
        {
            // A failure while filtering is logged and gives an empty result instead of an
            // exception.
            _logger.ExecutionEnvironmentAnalyzerFailed(ex);

            return Enumerable.Empty<ExecutionEnvironment>().ToTask();
        }

        // When enabled, Maven is listed first and stays in the result next to whichever Gradle JDK
        // is chosen below.
        if (_featureFlags.MavenTemplateEnabled)
        {
            AddExecutionEnvironment(executionEnvironments, ExecutionEnvironment.Maven);
        }

        if (_featureFlags.LanguageVersionsEnable)
        {
            var javaVersion              = _scanArguments.ProjectSettings.LanguageVersions.JavaLanguageVersion;
            // Only the exact strings 8, 11, 17 and 21 pick their own JDK; null or anything else,
            // such as "1.8", falls back to GradleJdk21.
            var executionEnvironmentForJava = javaVersion switch
            {
                "8"  => ExecutionEnvironment.GradleJdk8,
                "11" => ExecutionEnvironment.GradleJdk11,
                "17" => ExecutionEnvironment.GradleJdk17,
                "21" => ExecutionEnvironment.GradleJdk21,
                null => ExecutionEnvironment.GradleJdk21,
                _    => ExecutionEnvironment.GradleJdk21
            };
          
            AddExecutionEnvironment(executionEnvironments, executionEnvironmentForJava);
        }
        else
        {
            // This flag skips the wrapper check: the result is JDK 17, plus Maven if it was added
            // above, and the final log call is skipped.
            if (_featureFlags.SourceResolverJava17Enabled)
            {
                AddExecutionEnvironment(executionEnvironments, ExecutionEnvironment.GradleJdk17);

                return Task.FromResult<IEnumerable<ExecutionEnvironment>>(executionEnvironments);
            }

            foreach (string withRelativePath in gradleFiles)
            {
                string directory;
                try
                {
                    // A path that cannot be turned into a directory is logged and skipped, not
                    // treated as fatal.
                    directory = _fileSystem.Path.GetDirectoryName(_fileSystem.Path.Combine(baseDirectory, withRelativePath))!;
                }
                catch (Exception ex)
                {
                    _logger.ExecutionEnvironmentAnalyzerFailed(ex);

                    continue;
                }

                if (_util.WrapperExists(directory))
                {
                    int version = _util.EvaluateGradleVersionInUse(directory);
                    // A non-positive version is handled the same as one below
                    // MinGradleVersionForJavaAbove8. The first such wrapper decides JDK 8 and ends
                    // the loop, so later build files are not examined.
                    if (version <= 0 || version < Constants.MinGradleVersionForJavaAbove8)
                    {
                        AddExecutionEnvironment(executionEnvironments, ExecutionEnvironment.GradleJdk8);

                        return Task.FromResult<IEnumerable<ExecutionEnvironment>>(executionEnvironments);
                    }
                }
            }
            // Reached when no wrapper forced JDK 8, including when no build directory had a
            // wrapper at all.
            AddExecutionEnvironment(executionEnvironments, ExecutionEnvironment.GradleJdk11);
        }
        _logger.ExecutionEnvironmentNoFound();

        return Task.FromResult<IEnumerable<ExecutionEnvironment>>(executionEnvironments);
    }

    private void AddExecutionEnvironment(ICollection<ExecutionEnvironment> executionEnvironments, ExecutionEnvironment executionEnvironment)
    {
        _logger.ExecutionEnvironmentAdded(executionEnvironment);
        executionEnvironments.Add(executionEnvironment);
    }
}
