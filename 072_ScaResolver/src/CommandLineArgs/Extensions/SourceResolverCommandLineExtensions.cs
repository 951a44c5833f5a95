/*
 * Builds the resolver configuration for a source scan by taking the shared settings from
 * HandleCommonParsedFlags and then filling in scan options from the parsed flags, the stored
 * configuration, or both. Per-package-manager extra arguments and proxy settings go into
 * dictionaries created fresh on the returned object. The NuGet CLI path falls back to a search of
 * the scan directory, done by LookupNugetCli.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Extensions;
using ScaResolver.Configuration;
using ScaResolver.Utils;
using Peldera.Infra;
using Peldera.Logging;
using Serilog;

namespace ScaResolver.CommandLineArgs.Extensions
{
    public static class SourceResolverCommandLineExtensions
    {
        public static ScaResolverConfiguration HandleSourceResolverParsedFlags(
            this SourceResolverCommandLineFlags flags,
            IScaResolverConfiguration configuration,
            ExecutionMode executionMode,
            IFileSystem fileSystem
        )
        {
            var config = flags.HandleCommonParsedFlags(configuration, executionMode);
            
            config.ExcludePatterns = flags.ExcludePatterns.Or(configuration.ExcludePatterns);
            // Resolved to an absolute path here because the NuGet lookup at the end reads
            // config.ScanPath, not the raw flag.
            config.ScanPath = Path.GetFullPath(flags.ScanPath);
            config.PythonVersion = flags.PythonVersion.Or(configuration.PythonVersion);
            config.IgnoreDevDependencies = flags.IgnoreDevDependencies.Or(configuration.IgnoreDevDependencies);
            config.ExtractArchives = flags.ExtractArchives.Trim().EmptyIfNull().ToList();
            config.ExtractDepth = flags.ExtractDepth;
            // A new map is assigned before the per-type calls below so their entries land in this
            // object's dictionary.
            config.AdditionalScanArguments = new Dictionary<DependencyType, string>();
            config.AdditionalPackageManagerParameters(flags.BowerAdditionalParameters,DependencyType.Bower);
            config.AdditionalPackageManagerParameters(flags.ComposerAdditionalParameters,DependencyType.Composer);
            config.AdditionalPackageManagerParameters(flags.GradleAdditionalParameters,DependencyType.Gradle);
            config.AdditionalPackageManagerParameters(flags.LernaAdditionalParameters,DependencyType.Lerna);
            config.AdditionalPackageManagerParameters(flags.MavenAdditionalParameters,DependencyType.Maven);
            config.AdditionalPackageManagerParameters(flags.NpmAdditionalParameters,DependencyType.Npm);
            config.AdditionalPackageManagerParameters(flags.NugetAdditionalParameters,DependencyType.Nuget);
            config.AdditionalPackageManagerParameters(flags.PipAdditionalParameters,DependencyType.Pip);
            config.AdditionalPackageManagerParameters(flags.SbtAdditionalParameters,DependencyType.Sbt);
            config.AdditionalPackageManagerParameters(flags.YarnAdditionalParameters,DependencyType.Yarn);
            config.AdditionalPackageManagerParameters(flags.IvyAdditionalParameters,DependencyType.Ivy);
            config.AdditionalPackageManagerParameters(flags.CocoaPodsAdditionalParameters,DependencyType.CocoaPods);
            config.GradleDevDependenciesScopes = flags.GradleDevDependenciesScopes.Trim().EmptyIfNull().ToList();
            config.GradlePluginDependenciesScopes = flags.GradlePluginDependenciesScopes.Trim().EmptyIfNull().ToList();
            config.GradleIncludeScopes = flags.GradleIncludeScopes.Trim().EmptyIfNull().ToList();
            config.GradleExcludedScopes = flags.GradleExcludedScopes.Trim().EmptyIfNull().ToList();
            config.GradleModulesToIgnore = flags.GradleModulesToIgnore.Trim().EmptyIfNull().ToList();
            config.GradleModulesToInclude = flags.GradleModulesToInclude.Trim().EmptyIfNull().ToList();
            // Same pattern as the scan-argument map: create the dictionary, then let
            // ProxiesParameters fill it from the flag values.
            config.Proxies = new Dictionary<ProxyType, Proxy>();
            config.ProxiesParameters(flags.Proxies);
            config.EnableContainerScan = flags.EnableContainerScan;
            // Candidates are chained in the order flag, configuration, then scan-directory lookup;
            // the lookup is an argument, so it runs before Or is called, even when a flag value is
            // given.
            config.NugetCliPath = flags.NugetCliPath.Or(configuration.NugetCliPath).Or(LookupNugetCli(config.ScanPath, fileSystem)); 
            return config;
        }

        /// <summary>
        /// Returns the full path of the first file named nuget.exe (any letter case) that the file
        /// system enumerates under scanPath, or an empty string when none matches.
        /// </summary>
        private static string LookupNugetCli(string scanPath, IFileSystem fileSystem)
        {
            scanPath.ThrowIfNull("ScanPath");

            foreach (var executable in fileSystem.EnumerateFiles(scanPath, "*.exe"))
            {
                // The "*.exe" pattern only narrows the candidates, so the exact name is compared
                // here; a file such as mynuget.exe is skipped.
                if ((Path.GetFileName(executable) ?? string.Empty).Equals("nuget.exe", StringComparison.InvariantCultureIgnoreCase))
                {
                    return executable;
                }
            }

            return string.Empty;
        }
    }
}
