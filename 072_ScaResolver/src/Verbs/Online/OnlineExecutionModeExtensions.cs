/*
 * Builds the online-mode configuration. Each shared handler merges its flag group with the
 * configuration file into one ScaResolverConfiguration. Then the three online-only options are
 * set. Manifest upload is taken from the flag alone, while the evidence settings fall back to the
 * configuration file.
 */
using System;
using System.IO;
using ScaResolver.CommandLineArgs.CloudConfiguration;
using ScaResolver.CommandLineArgs.GeneralConfigurations;
using ScaResolver.CommandLineArgs.PackageManagers;
using ScaResolver.CommandLineArgs.Reports;
using ScaResolver.Configuration;
using ScaResolver.Utils;
using static ScaResolver.Utils.CommonExtensions;
using static Peldera.Infra.StringExtensions;

namespace ScaResolver.Verbs.Online;

public static class OnlineExecutionModeExtensions
{
    public static ScaResolverConfiguration HandleConfigurationFlags(this OnlineConfigurationFlags flags, IScaResolverConfiguration configurationFile)
    {
        var configuration = new ScaResolverConfiguration { Mode = ExecutionMode.Online };
        flags.HandleScaConfiguration(configuration, configurationFile);
        flags.HandleSastConfiguration(configuration, configurationFile);
        flags.HandleScanConfigurationFlags(configuration, configurationFile);
        flags.HandlePackageManagersConfigurationFlags(configuration, configurationFile, new FileSystem());
        flags.HandleReportsConfigurationFlags(configuration, configurationFile);
        flags.HandleCommonConfigurationFlags(configuration, configurationFile);
        configuration.NoUploadManifest = flags.NoUploadManifest;
        configuration.SaveEvidencePath = AdjustEvidencePath(flags.SaveEvidencePath.Or(configurationFile.SaveEvidencePath));
        configuration.DisableEvidenceCloudAnalysis = flags.DisableEvidenceCloudAnalysis.Or(configurationFile.DisableEvidenceCloudAnalysis);
        return configuration;
    }

    /// <summary>
    /// Whitespace, empty or null input comes back unchanged. A path like "out/" or an existing
    /// directory gets evidence-&lt;timestamp&gt;.json added, so "out/" becomes
    /// "out/evidence-&lt;timestamp&gt;.json". Any other path is returned as given: it is not made
    /// absolute, and no folder is created.
    /// </summary>
    private static string AdjustEvidencePath(string path)
    {
        if (path.IsNullOrWhitespace())
        {
            return path;
        }

        if (Path.GetFileName(path).IsNullOrWhitespace() || Directory.Exists(path))
        {
            var fileName = $"evidence-{DateTime.Now:yyyyMMdd-HHmmssfff}.json";
            return Path.Combine(path, fileName);
        }
        return path;
    }
}
