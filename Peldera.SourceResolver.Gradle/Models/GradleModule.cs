/*
 * Immutable pair of a Gradle module's name and its manifest file path, where ToString returns just
 * the name.
 */
namespace Peldera.SourceResolver.Gradle.Models;

public sealed class GradleModule
{
    public string Name { get; }
    
    public string ManifestFile { get; }

    public GradleModule(string name, string manifestFile)
    {
        Name = name;
        ManifestFile = manifestFile;
    }

    public override string ToString() => Name;
}
