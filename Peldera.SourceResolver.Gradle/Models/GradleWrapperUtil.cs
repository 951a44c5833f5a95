/*
 * Reads and edits gradle/wrapper/gradle-wrapper.properties under a project root, and checks that
 * the wrapper files are present. Every method that touches the properties reads the file again
 * from disk. So an index from GetDistributionUrlEntry stays valid for ReplaceLine only if the file
 * is not changed in between. EvaluateGradleVersionInUse takes the major version from the archive
 * name in the distributionUrl line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

namespace Peldera.SourceResolver.Gradle.Models
{
    public sealed class GradleWrapperUtil
    {
        private static readonly string WrapperJarPath = System.IO.Path.Combine("gradle", "wrapper", "gradle-wrapper.jar");
        private static readonly string WrapperPropertiesPath = System.IO.Path.Combine("gradle", "wrapper", "gradle-wrapper.properties");

        private const string DistributionUrlKey = "distributionurl";
        private const string VersionGroupKey = "Version";

        /// <summary>
        /// Takes the digits after the first hyphen that is followed by a digit and sits in the
        /// archive name; ".../gradle-7.4.2-bin.zip" gives 7.
        /// </summary>
        private static readonly Lazy<Regex> LazyGradleVersionRegex = new(() =>
            new Regex(@"-(?<Version>\d+)[^\/]*\.zip$"));

        private readonly System.IO.Abstractions.IFileSystem _fileSystem;

        public GradleWrapperUtil(System.IO.Abstractions.IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public bool WrapperExists(string baseDirectory)
        {
            // Requires a launcher script, either gradlew or gradlew.bat, plus both the wrapper jar
            // and the properties file.
            return (_fileSystem.File.Exists(_fileSystem.Path.Combine(baseDirectory, "gradlew")) || _fileSystem.File.Exists(_fileSystem.Path.Combine(baseDirectory, "gradlew.bat"))) &&
                _fileSystem.File.Exists(_fileSystem.Path.Combine(baseDirectory, WrapperJarPath)) &&
                _fileSystem.File.Exists(_fileSystem.Path.Combine(baseDirectory, WrapperPropertiesPath));
        }

        public (string line, int index) GetDistributionUrlEntry(string basePath)
        {
            // The key is matched as a case-insensitive prefix of the raw line; with no match the
            // default tuple (null, 0) is returned.
            return ReadLines(basePath)
                .Select((line, index) => (line, index))
                .FirstOrDefault(x => x.line.ToLower().StartsWith(DistributionUrlKey));
        }

        public int EvaluateGradleVersionInUse(string baseDirectory)
        {
            var distributionUrl = GetDistributionUrlEntry(baseDirectory).line;
            if (string.IsNullOrWhiteSpace(distributionUrl))
            {
                throw new PrerequisiteException($"Cannot find the Gradle wrapper distribution URL inside the directory {baseDirectory}", ResolvingModuleType.Gradle);
            }

            var matches = LazyGradleVersionRegex.Value.Match(distributionUrl);

            // A URL whose archive name shows no version yields 0 instead of an exception.
            if (!matches.Success || !matches.Groups[VersionGroupKey].Success)
            {
                return 0;
            }

            return int.Parse(matches.Groups[VersionGroupKey].Value);
        }

        public void ReplaceLine(string basePath, string text, int index)
        {
            var lines = ReadLines(basePath);
            // The index must fall within the file's current lines, and the whole file is written
            // back.
            lines[index] = text;

            WriteLines(basePath, lines);
        }

        private string[] ReadLines(string basePath)
        {
            return _fileSystem.File.ReadAllLines(_fileSystem.Path.Combine(basePath, WrapperPropertiesPath));
        }

        private void WriteLines(string basePath, IEnumerable<string> lines)
        {
            _fileSystem.File.WriteAllLines(_fileSystem.Path.Combine(basePath, WrapperPropertiesPath), lines);
        }
    }
}
