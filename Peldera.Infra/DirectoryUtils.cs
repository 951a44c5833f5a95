/*
 * File-system helpers that validate a directory path, create it or delete it recursively, and
 * compute a file's path relative to a root directory using '/' separators.
 */
using System;
using System.IO;

namespace Peldera.Infra
{
    public static class DirectoryUtils
    {
        public static void CreateIfNotExists(string directoryPath)
        {
            Ensure.NotNullOrWhitespace(nameof(directoryPath), directoryPath);

            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
        }

        public static void DeleteIfExists(string directoryPath)
        {
            Ensure.NotNullOrWhitespace(nameof(directoryPath), directoryPath);

            if (Directory.Exists(directoryPath))
            {
                Directory.Delete(directoryPath, true);
            }
        }

        public static void Clean(string directoryPath)
        {
            Ensure.NotNullOrWhitespace(nameof(directoryPath), directoryPath);

            // Deletes recursively, then creates, so the directory ends up existing and empty
            // whether or not it existed before.
            DeleteIfExists(directoryPath);
            Directory.CreateDirectory(directoryPath);
        }

        public static string GetRelativeFilePath(string filePath, string rootDirectory)
        {
            string normalizedDirectoryPath = NormalizePath(rootDirectory);
            string normalizedFilePath = NormalizePath(filePath);

            int indexOfDirectory = normalizedFilePath.IndexOf(normalizedDirectoryPath, StringComparison.OrdinalIgnoreCase);
            // The match must end at a path separator. A root of "C:/dat" against "C:/data/x.txt"
            // fails because the next character is 'a'.
            bool atBoundary = normalizedDirectoryPath.Length == 0
                || normalizedDirectoryPath.EndsWith("/")
                || normalizedFilePath.Length == normalizedDirectoryPath.Length
                || normalizedFilePath[normalizedDirectoryPath.Length] == '/';
            Ensure.That("rootDirectory must be at the start of filePath", indexOfDirectory == 0 && atBoundary);

            // Example: root "C:\\data" and file "C:\\data\\x\\y.txt" normalize to "C:/data" and
            // "C:/data/x/y.txt". The prefix is cut off and the leading '/' trimmed, giving
            // "x/y.txt". The prefix match ignores case.
            return normalizedFilePath.Substring(normalizedDirectoryPath.Length).TrimStart('/');
        }

        private static string NormalizePath(string path)
        {
            // Backslashes become '/' and each pair of slashes becomes one, so both arguments are
            // compared in the same form.
            return path.Replace("\\", "/").Replace("//", "/");
        }
    }
}
