/*
 * Fills the package-manager settings from command-line flags, falling back to the configuration
 * file where the file has a matching value. Per-manager extra arguments go into a fresh dictionary
 * keyed by DependencyType, Gradle scope and module lists are copied from the flags alone, and the
 * NuGet CLI path falls back to a nuget.exe found under the scan path. ScanPath must already be set
 * on the target object before this runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.Infra;
using ScaResolver.Configuration;
using ScaResolver.Utils;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace ScaResolver.CommandLineArgs.PackageManagers
{
    public static class PackageManagersConfigurationFlagsExtensions
    {
        public static void HandlePackageManagersConfigurationFlags(
            this IPackageManagersConfigurationFlags flags,
            ScaResolverConfiguration configurationsToBePopulated,
            IScaResolverConfiguration configurationFile, IFileSystem fileSystem)
        {
            // Order of precedence is flag, then file, then a null PythonVersion.
            configurationsToBePopulated.PythonVersion =
                flags.PythonVersion.Or(configurationFile.PythonVersion).Or(default(PythonVersion?));

            // A new dictionary is created before each manager's parameters are added, so the added
            // entries come only from this call's flags.
            configurationsToBePopulated.AdditionalScanArguments = new Dictionary<DependencyType, string>();
            configurationsToBePopulated.AdditionalPackageManagerParameters(flags.BowerAdditionalParameters, DependencyType.Bower);
            configurationsToBePopulated.AdditionalPackageManagerParameters(flags.ComposerAdditionalParameters, DependencyType.Composer);
            configurationsToBePopulated.AdditionalPackageManagerParameters(flags.GradleAdditionalParameters, DependencyType.Gradle);
            configurationsToBePopulated.AdditionalPackageManagerParameters(flags.LernaAdditionalParameters, DependencyType.Lerna);
            configurationsToBePopulated.AdditionalPackageManagerParameters(flags.MavenAdditionalParameters, DependencyType.Maven);
            configurationsToBePopulated.AdditionalPackageManagerParameters(flags.NpmAdditionalParameters, DependencyType.Npm);
            configurationsToBePopulated.AdditionalPackageManagerParameters(flags.NugetAdditionalParameters, DependencyType.Nuget);
            configurationsToBePopulated.AdditionalPackageManagerParameters(flags.PipAdditionalParameters, DependencyType.Pip);
            configurationsToBePopulated.AdditionalPackageManagerParameters(flags.SbtAdditionalParameters, DependencyType.Sbt);
            configurationsToBePopulated.AdditionalPackageManagerParameters(flags.YarnAdditionalParameters, DependencyType.Yarn);
            configurationsToBePopulated.AdditionalPackageManagerParameters(flags.IvyAdditionalParameters, DependencyType.Ivy);
            configurationsToBePopulated.AdditionalPackageManagerParameters(flags.CocoaPodsAdditionalParameters, DependencyType.CocoaPods);
            configurationsToBePopulated.AdditionalPackageManagerParameters(flags.PoetryAdditionalParameters, DependencyType.Poetry);

            // Gradle lists come only from the flags; a null input ends up as an empty list rather
            // than null.
            configurationsToBePopulated.GradleDevDependenciesScopes = flags.GradleDevDependenciesScopes.Trim().EmptyIfNull().ToList();
            configurationsToBePopulated.GradlePluginDependenciesScopes = flags.GradlePluginDependenciesScopes.Trim().EmptyIfNull().ToList();
            configurationsToBePopulated.GradleIncludeScopes = flags.GradleIncludeScopes.Trim().EmptyIfNull().ToList();
            configurationsToBePopulated.GradleExcludedScopes = flags.GradleExcludedScopes.Trim().EmptyIfNull().ToList();
            configurationsToBePopulated.GradleModulesToIgnore = flags.GradleModulesToIgnore.Trim().EmptyIfNull().ToList();
            configurationsToBePopulated.GradleModulesToInclude = flags.GradleModulesToInclude.Trim().EmptyIfNull().ToList();
            // LookupNugetCli is an argument to Or, so it runs and scans the disk even when a flag
            // or file value is present; it also needs ScanPath to be set.
            configurationsToBePopulated.NugetCliPath = flags.NugetCliPath.Or(configurationFile.NugetCliPath).Or(
                LookupNugetCli(configurationsToBePopulated.ScanPath, fileSystem));
            // Taken only from the file; no flag exists for it.
            configurationsToBePopulated.PipDepTreeVersion = configurationFile.PipDepTreeVersion;

            SetupIvyFlags(flags, configurationsToBePopulated);

            configurationsToBePopulated.NetRcPath = flags.NetRcPath.Or(configurationFile.NetRcPath);
        }

        /// <summary>
        /// Ivy settings are written only when at least one of the two flags is given; both then
        /// pass through ThrowIfNull, so providing only one still reaches that check for the other.
        /// With neither given, the target's values are left as they were.
        /// </summary>
        private static void SetupIvyFlags(IPackageManagersConfigurationFlags flags,
            ScaResolverConfiguration configurationsToBePopulated)
        {
            if (!flags.IvyReportTarget.IsNullOrEmpty() || !flags.IvyReportFilesDir.IsNullOrEmpty())
            {
                configurationsToBePopulated.IvyReportTarget = flags.IvyReportTarget.ThrowIfNull("IvyReportTarget");
                configurationsToBePopulated.IvyReportFilesDir = flags.IvyReportFilesDir.ThrowIfNull("IvyReportFilesDir");
            }
        }

        /// <summary>
        /// Lists every .exe file the file system reports for scanPath and returns the full path of
        /// the first whose name is nuget.exe, compared case-insensitively; returns an empty string
        /// when none matches.
        /// </summary>
        private static string LookupNugetCli(string scanPath, IFileSystem fileSystem)
        {
            scanPath.ThrowIfNull("ScanPath");

            var filesWithPaths = fileSystem.EnumerateFiles(scanPath, "*.exe");

            foreach (var file in filesWithPaths)
            {
                if ((Path.GetFileName(file) ?? string.Empty).Equals("nuget.exe",
                        StringComparison.InvariantCultureIgnoreCase))
                {
                    return file;
                }
            }

            return string.Empty;
        }
    }
}
