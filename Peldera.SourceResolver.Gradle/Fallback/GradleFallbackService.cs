/*
 * Prepares a fallback build for a Gradle project by passing the text of its build.gradle to one of
 * three templates, each fetched once by key from the container. GenerateFallbackProject reads
 * build.gradle from the working directory and strips proxy lines from gradle.properties. It then
 * applies the Android template when any line mentions "android", and the common template
 * otherwise. GenerateFallbackMaven applies the Maven template to the same build.gradle text and
 * leaves gradle.properties untouched. Every file read and write uses the scan's combined
 * cancellation token, captured at construction.
 */
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Autofac.Features.Indexed;
using Peldera.SourceResolver.Gradle.Fallback.Templates;
using Peldera.SourceResolver.Gradle.Models;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.Gradle.Fallback
{
    public sealed class GradleFallbackService : IGradleFallbackService
    {
        private readonly IFileSystem _fileSystem;
        private readonly IFallbackTemplate _commonTemplate;
        private readonly IFallbackTemplate _androidTemplate;
        private readonly IFallbackTemplate _mavenTemplate;
        private readonly CancellationTokenContext _cancellationToken;

        public GradleFallbackService(IIndex<string, IFallbackTemplate> fallbackTemplates, IFileSystem fileSystem,
            ICancellationTokenProvider cancellationTokenProvider)
        {
            _fileSystem = fileSystem;
            // Each template is looked up once here by its registration key, and later calls reuse
            // these instances, so all three keys must be registered for the service to be built.
            _commonTemplate = fallbackTemplates["CommonTemplate"];
            _androidTemplate = fallbackTemplates["AndroidTemplate"];
            _mavenTemplate = fallbackTemplates["MavenTemplate"];
            _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
        }

        public async Task GenerateFallbackProject(string projectDirectory, string workingDirectory, IEnumerable<GradleModule> modules)
        {
            var fileLines = await GetFileContent(workingDirectory);
            var fileContent = string.Join('\n', fileLines);
            var gradlePropertiesFile = _fileSystem.Path.Combine(workingDirectory, "gradle.properties");
            // Proxy settings are stripped before any template runs, and only on this path;
            // GenerateFallbackMaven leaves gradle.properties as it is.
            await RemoveProxyFromPropertiesFile(gradlePropertiesFile);

            // Reuses the lines already read, so build.gradle is read only once here; the test is a
            // case-sensitive substring match, so a comment or string containing "android" also
            // selects the Android template.
            if (IsAndroidProject(fileLines))
            {
                await _androidTemplate.ApplyTemplate(projectDirectory, workingDirectory ,fileContent, modules);
                return;
            }

            await _commonTemplate.ApplyTemplate(projectDirectory, workingDirectory, fileContent, modules);
        }

        public async Task GenerateFallbackMaven(string projectDirectory, string workingDirectory, IEnumerable<GradleModule> modules)
        {
            var fileLines = await GetFileContent(workingDirectory);
            var fileContent = string.Join('\n', fileLines);
            await _mavenTemplate.ApplyTemplate(projectDirectory, workingDirectory, fileContent, modules);
        }

        private async Task<string[]> GetFileContent(string workingDirectory)
        {
            var fileName = _fileSystem.Path.Combine(workingDirectory, "build.gradle");
            // The working directory must contain build.gradle for both generate methods and
            // IsAndroidProject, since reading a missing file throws.
            return await _fileSystem.File.ReadAllLinesAsync(fileName, _cancellationToken.ScanCombinedCancellationToken);
        }

        private async Task RemoveProxyFromPropertiesFile(string propertiesFile)
        {
            // When gradle.properties is absent nothing is created or written.
            if (_fileSystem.File.Exists(propertiesFile))
            {
                IEnumerable<string> lineContent = await _fileSystem.File.ReadAllLinesAsync(propertiesFile, _cancellationToken.ScanCombinedCancellationToken);
                // Any line containing "proxy" in any case, in its key or value, is dropped; for
                // example systemProp.https.proxyHost=host goes. The file was read fully into an
                // array, so writing the filtered lines back to the same path is fine.
                lineContent = lineContent.Where(x => !x.ToLower().Contains("proxy"));
                await _fileSystem.File.WriteAllLinesAsync(propertiesFile, lineContent, _cancellationToken.ScanCombinedCancellationToken);
            }
        }

        /// <summary>
        /// This public overload reads build.gradle itself, while the private overload below works
        /// on lines the caller has already read.
        /// </summary>
        public async Task<bool> IsAndroidProject(string workingDirectory)
        {
            return IsAndroidProject(await GetFileContent(workingDirectory));
        }

        private static bool IsAndroidProject(IEnumerable<string> fileContent)
        {
            return fileContent.Any(lineContent => lineContent.Contains("android"));
        }
    }
}
