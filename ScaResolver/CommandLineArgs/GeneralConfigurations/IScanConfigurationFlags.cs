/*
 * Declares the scan-target options and merges them with the configuration file into a
 * ScaResolverConfiguration. Only ScanPath is required, and it is made absolute. Most other values
 * go through Or with the file value. Archive extraction settings come only from flags, and the
 * Graphviz version and extra manifest patterns come only from the file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommandLine;
using Peldera.Infra;
using ScaResolver.Configuration;
using ScaResolver.Utils;

namespace ScaResolver.CommandLineArgs.GeneralConfigurations
{
    public interface IScanConfigurationFlags
    {
        [Option('s', "scan-path", Required = true, HelpText = "Target directory to scan")]
        string ScanPath { get; set; }

        [Option('e', "excludes", HelpText = "File pattern to exclude from scan (comma separated)")]
        string ExcludePatterns { get; set; }

        [Option("override-default-excludes", HelpText = "If set, the default exclude patterns are not used")]
        bool OverrideDefaultExcludes { get; set; }

        [Option('i', "ignore-dev-dependencies", Required = false, Default = false, HelpText = "If set, dev dependencies won't be listed")]
        bool IgnoreDevDependencies { get; set; }

        [Option("ignore-test-dependencies", Required = false, Default = false, HelpText = "If set, test dependencies won't be listed")]
        bool IgnoreTestDependencies { get; set; }

        /// <summary>
        /// Defaults to zip, ear and war, so those three extensions apply unless the option lists
        /// others.
        /// </summary>
        [Option("extract-archives", Separator = ',', HelpText = "Comma separated archives extensions to be extracted", Default = new[] { "zip", "ear", "war" })]
        ICollection<string> ExtractArchives { get; set; }

        /// <summary>
        /// Defaults to 1; HandleScanConfigurationFlags copies it without looking at the file.
        /// </summary>
        [Option("extract-depth", HelpText = "Extraction depth level", Default = 1)]
        int ExtractDepth { get; set; }

        [Option("scan-containers", Required = false, Default = false, HelpText = "Enables container scan")]
        bool EnableContainerScan { get; set; }

        [Option("containers-images", Separator = ',', HelpText = "Comma separated container images to scan")]
        ICollection<string> ContainersImages { get; set; }

        [Option("private-dependency-type", HelpText = "Package manager of the private dependency (or the environment variable holding it)")]
        string PrivateDependencyType { get; set; }

        [Option("private-dependency-name", HelpText = "Name of the private dependency (or the environment variable holding it)")]
        string PrivateDependencyName { get; set; }

        [Option("private-dependency-version", HelpText = "Version of the private dependency (or the environment variable holding it)")]
        string PrivateDependencyVersion { get; set; }
    }

    public static class ScanConfigurationFlagsExtensions
    {
        public static void HandleScanConfigurationFlags(this IScanConfigurationFlags flags,
            ScaResolverConfiguration configurationsToBePopulated, IScaResolverConfiguration configurationFile)
        {
            // GetFullPath resolves a relative path against the current directory, so "src" run
            // from /work becomes /work/src.
            configurationsToBePopulated.ScanPath = Path.GetFullPath(flags.ScanPath.ThrowIfNull("ScanPath"));
            // The ?? string.Empty turns a null result of Or into an empty string, so
            // ExcludePatterns is never null.
            configurationsToBePopulated.ExcludePatterns = flags.ExcludePatterns.Or(configurationFile.ExcludePatterns) ?? string.Empty;
            // These boolean merges pass false as a last default after the file value.
            configurationsToBePopulated.OverrideDefaultExcludes = flags.OverrideDefaultExcludes.Or(configurationFile.OverrideDefaultExcludes, false);
            configurationsToBePopulated.IgnoreDevDependencies = flags.IgnoreDevDependencies.Or(configurationFile.IgnoreDevDependencies, false);
            configurationsToBePopulated.IgnoreTestDependencies = flags.IgnoreTestDependencies.Or(configurationFile.IgnoreTestDependencies, false);
            configurationsToBePopulated.ExtractArchives = flags.ExtractArchives.Trim().EmptyIfNull().ToList();
            configurationsToBePopulated.ExtractDepth = flags.ExtractDepth;
            configurationsToBePopulated.EnableContainerScan = flags.EnableContainerScan.Or(configurationFile.EnableContainerScan, false);
            // The source is picked as a whole, not merged: any non-empty flag list replaces the
            // file list. Example: with no --containers-images and file images [a, b] the result is
            // [a, b], while "--containers-images c" gives [c].
            configurationsToBePopulated.ContainersImages = (flags.ContainersImages.IsNullOrEmpty()
                ? configurationFile.ContainersImages
                : flags.ContainersImages).Trim().EmptyIfNull().ToList();
            configurationsToBePopulated.PrivateDependencyType = flags.PrivateDependencyType.Or(configurationFile.PrivateDependencyType);
            configurationsToBePopulated.PrivateDependencyName = flags.PrivateDependencyName.Or(configurationFile.PrivateDependencyName);
            configurationsToBePopulated.PrivateDependencyVersion = flags.PrivateDependencyVersion.Or(configurationFile.PrivateDependencyVersion);
            // No flag exists for these two. A missing patterns map becomes an empty dictionary, so
            // AdditionalManifestPatterns is never null.
            configurationsToBePopulated.GraphvizVersion = configurationFile.GraphvizVersion;
            configurationsToBePopulated.AdditionalManifestPatterns =
                configurationFile.AdditionalManifestPatterns ?? new Dictionary<string, ICollection<string>>();
        }
    }
}
