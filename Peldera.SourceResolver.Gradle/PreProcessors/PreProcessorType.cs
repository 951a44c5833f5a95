namespace Peldera.SourceResolver.Gradle.PreProcessors;

/// <summary>
/// Keys under which the registrar registers the pre-processors.
/// </summary>
public enum PreProcessorType
{
    CommentsPreProcessor
}
