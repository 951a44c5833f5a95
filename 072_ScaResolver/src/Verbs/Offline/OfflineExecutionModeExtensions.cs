/*
 * Builds the offline-mode configuration. Shared handlers first merge each flag group with the
 * configuration file into one ScaResolverConfiguration. The result paths are resolved after that,
 * because the SAST path depends on the server the SAST handler set. Resolving a path may create
 * directories on disk.
 */
using System;
using System.IO;
using ScaResolver.CommandLineArgs.CloudConfiguration;
using ScaResolver.CommandLineArgs.GeneralConfigurations;
using ScaResolver.CommandLineArgs.PackageManagers;
using ScaResolver.Configuration;
using ScaResolver.Utils;
using static Peldera.Infra.EnumerableExtensions;
using static Peldera.Infra.StringExtensions;
using static ScaResolver.Utils.CommonExtensions;

namespace ScaResolver.Verbs.Offline;

public static class
    OfflineExecutionModeExtensions
{
    public static ScaResolverConfiguration HandleConfigurationFlags(this OfflineConfigurationFlags flags,
        IScaResolverConfiguration configurationFile)
    {
        var configuration = new ScaResolverConfiguration { Mode = ExecutionMode.Offline };
        flags.HandleSastConfiguration(configuration, configurationFile);
        flags.HandleScanConfigurationFlags(configuration, configurationFile);
        flags.HandleCommonConfigurationFlags(configuration, configurationFile);
        flags.HandlePackageManagersConfigurationFlags(configuration, configurationFile, new FileSystem());
        // The flag wins over the file value. A missing or whitespace value becomes null, and
        // ThrowIfNull then rejects it.
        configuration.ResolverResultPath = flags.ResolverResultPath.Or(configurationFile.ResolverResultPath)
            .AdjustResultsPath(flags.ProjectName, "sca")
            .ThrowIfNull(nameof(flags.ResolverResultPath));
        // A SAST result path is required only when a SAST server is configured.
        if (!configuration.SastServer.IsNullOrEmpty())
        {
            configuration.SastResultPath = flags.SastResultPath.Or(configurationFile.SastResultPath)
                .AdjustResultsPath(flags.ProjectName, "sast")
                .ThrowIfNull(nameof(flags.SastResultPath));
        }
        configuration.ShouldUseNewTreeStructure = configurationFile.ShouldUseNewTreeStructure;
        return configuration;
    }

    /// <summary>
    /// Returns an absolute file path. Any path that contains ".json" is used as it is, after its
    /// parent folder is created. A path that IsDirectory judges to be a file is also used as it is.
    /// A directory gets a generated name.
    /// </summary>
    private static string AdjustResultsPath(this string path, string projectName, string type)
    {
        if (path.IsNullOrWhitespace()) return null;

        path = Path.GetFullPath(path);
        if (path.Contains(".json"))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? string.Empty);
            return path;
        }

        var isDirectory = IsDirectory(path);
        if (!isDirectory) return path;

        // A project "my/app" gives "my_app-sca-<timestamp>.json", with the local time formatted as
        // yyyyMMdd-HHmmssfff.
        var fileName = $"{string.Join("_", (projectName ?? "project-name").Split(Path.GetInvalidFileNameChars()))}-{type}-{DateTime.Now:yyyyMMdd-HHmmssfff}.json";
        return Path.Combine(path, fileName);
    }

    /// <summary>
    /// An existing file, or a path that does not exist and has an extension, counts as a file, and
    /// only its parent folder is created. Any other path is created as a directory.
    /// </summary>
    private static bool IsDirectory(string path)
    {
        if (File.Exists(path) || (!Directory.Exists(path) && Path.HasExtension(path)))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? string.Empty);
            return false;
        }

        Directory.CreateDirectory(path);
        return (File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory;
    }

}
