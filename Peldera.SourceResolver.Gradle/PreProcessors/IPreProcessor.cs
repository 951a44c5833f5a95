/*
 * Text transform for build-file content; GradleParserService uses one keyed
 * "CommentsPreProcessor".
 */
namespace Peldera.SourceResolver.Gradle.PreProcessors;

public interface IPreProcessor
{
    public string PreProcess(string fileContent);
}
