/*
 * Builds the offline-mode configuration on top of the shared source-resolver merge. It then
 * resolves the results path from the flag or the configuration into an absolute file path,
 * creating directories as needed. It throws when neither source gives a path.
 */
using System;
using System.IO;
using Peldera.Infra;
using ScaResolver.Configuration;
using ScaResolver.Utils;

namespace ScaResolver.CommandLineArgs.Extensions
{
    public static class OfflineCommandLineExtensions
    {
        public static ScaResolverConfiguration HandleParsedFlags(this OfflineCommandLineFlags flags, IScaResolverConfiguration configuration)
        {
            var result = flags.HandleSourceResolverParsedFlags(configuration, ExecutionMode.Offline, new FileSystem());

            // A null or whitespace path becomes null in AdjustResultsPath, so ThrowIfNull reports
            // ResolverResultPath as not configured.
            result.ResolverResultPath = AdjustResultsPath(flags.ResolverResultPath.Or(configuration.ResolverResultPath), flags.ProjectName).ThrowIfNull(nameof(ScaResolverConfiguration.ResolverResultPath));
            return result;
        }

        private static string AdjustResultsPath(this string path, string projectName)
        {
            if (path.IsNullOrWhitespace())
            {
                return null;
            }

            path = Path.GetFullPath(path);

            // Any full path containing ".json", even inside a folder name, is treated as the
            // output file, and only its parent directory is created.
            if (path.Contains(".json"))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path) ?? string.Empty);
                return path;
            }

            // A file-like path such as "out.txt" is returned unchanged. A bare name such as
            // "results" becomes a directory that holds a generated file.
            if (!IsDirectory(path))
            {
                return path;
            }

            // Uses only the project name from the flag; when the flag is absent, the literal
            // "project-name" prefixes the timestamped file name.
            var fileName = $"{(projectName ?? "project-name").SanitizeFileName()}-{DateTime.Now:yyyyMMdd-HHmmssfff}.json";
            return Path.Combine(path, fileName);
        }

        /// <summary>
        /// Has side effects: it creates the parent directory for an existing file or an
        /// extension-bearing path, and otherwise creates the path itself before reading its
        /// attributes.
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
}
