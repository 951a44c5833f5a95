/*
 * Holds one node of the Go module graph: a name, a version kept both as text and as a parsed
 * SemanticVersion, and the child modules it requires.
 */
using Peldera.Infra;
using NuGet.Versioning;

namespace Peldera.SourceResolver.GoModules.GraphGenerator;

public sealed class GoModule
{
    private string Name { get; }
    private string Version { get; set; }
    public SemanticVersion SemanticVersion { get; private set; }
    
    public IList<GoModule> Children { get; private set; }


    public GoModule(string name, string version)
    {
        Name = name;
        Version = version;
        UpdateVersion(version);
    }

    public string GetIdentification()
    {
        // A module without a version, such as the main module in go mod graph output, is written
        // by name alone.
        return Version.IsNullOrEmpty() ? Name : $"{Name}@{Version}";
    }

    public void AddChild(GoModule child)
    {
        Children.Add(child);
    }

    public GoModule UpdateVersion(string version)
    {
        Version = version;
        // Changing the version drops all children, so edges gathered for the old version are
        // discarded. The constructor relies on this line to create the list that AddChild uses.
        Children = [];
        // A leading v is stripped before parsing, so v1.4.0 parses as 1.4.0. If parsing fails, the
        // previous SemanticVersion is kept.
        if (SemanticVersion.TryParse(version.TrimStart('v'), out SemanticVersion? semanticVersion))
        {
            SemanticVersion = semanticVersion;
        }

        return this;
    }
}
