/*
 * Builds the upload-mode configuration from flags and the configuration file. The SCA, report and
 * common groups are always merged. The SAST settings are merged only when no SAST result file is
 * given. Each result path is made absolute and must point to an existing file.
 */
using System;
using System.IO;
using ScaResolver.CommandLineArgs.CloudConfiguration;
using ScaResolver.CommandLineArgs.GeneralConfigurations;
using ScaResolver.CommandLineArgs.Reports;
using ScaResolver.Configuration;
using static ScaResolver.Utils.CommonExtensions;
using static Peldera.Infra.EnumerableExtensions;
using static Peldera.Infra.StringExtensions;

namespace ScaResolver.Verbs.Upload;

public static class UploadExecutionModeExtensions
{
    public static ScaResolverConfiguration HandleConfigurationFlags(this UploadConfigurationFlags flags, IScaResolverConfiguration configuration)
    {
        var configurationVal = new ScaResolverConfiguration() { Mode = ExecutionMode.Upload };
        flags.HandleScaConfiguration(configurationVal, configuration);
        flags.HandleReportsConfigurationFlags(configurationVal, configuration);
        flags.HandleCommonConfigurationFlags(configurationVal, configuration);
        var sastResultPath = flags.SastResultPath.Or(configuration.SastResultPath);
        // An empty value becomes string.Empty rather than null, so the check that follows sees it
        // as "no file".
        configurationVal.SastResultPath = sastResultPath.IsNullOrEmpty() ? string.Empty : ValidateFilePath(sastResultPath, nameof(configurationVal.SastResultPath));
        if (configurationVal.SastResultPath.IsNullOrEmpty())
        {
            flags.HandleSastConfiguration(configurationVal, configuration);
        }
        // Missing or whitespace input comes back from ValidateFilePath as null, and ThrowIfNull
        // rejects it. A path to a file that does not exist throws earlier, inside
        // ValidateFilePath.
        configurationVal.ResolverResultPath = ValidateFilePath(flags.ResolverResultPath.Or(configuration.ResolverResultPath), nameof(configurationVal.ResolverResultPath)).ThrowIfNull(nameof(configurationVal.ResolverResultPath));
        var manifestPath = flags.ManifestsPath.Or(configuration.ManifestsPath);
        configurationVal.ManifestsPath = manifestPath.IsNullOrEmpty() ? string.Empty : Path.GetFullPath(manifestPath);

        return configurationVal;
    }

    /// <summary>
    /// Returns null for blank input; otherwise the path is made absolute and must name an existing
    /// file.
    /// </summary>
    private static string ValidateFilePath(this string path, string propertyName)
    {
        if (path.IsNullOrWhitespace()) return null;
        path = Path.GetFullPath(path);
        if (Path.GetFileName(path).IsNullOrWhitespace() || !File.Exists(path))
        {
            throw new ArgumentException($"\"{propertyName}\" the specified path must contain an json file");
        }

        return path;
    }
}
