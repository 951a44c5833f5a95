/*
 * Parameterless action that an IPreRequisite can carry as its fallback.
 */
namespace Peldera.SourceResolver.Gradle.GradleWrapperFallbacks;

public interface IFallback
{
    void Apply();
}
