/*
 * Contract that asynchronously applies a fallback template to given file content and Gradle
 * modules.
 */
using Peldera.SourceResolver.Gradle.Models;

namespace Peldera.SourceResolver.Gradle.Fallback.Templates
{
    public interface IFallbackTemplate
    {
        public Task ApplyTemplate(string projectDirectory, string workingDirectory, string fileContent, IEnumerable<GradleModule> modules);
    }
}
