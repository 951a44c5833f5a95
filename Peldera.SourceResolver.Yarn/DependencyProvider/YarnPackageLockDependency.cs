using Peldera.Infra;

namespace Peldera.SourceResolver.Yarn.DependencyProvider;

public sealed class YarnPackageLockDependency
{
    public YarnPackageLockDependency()
    {
        IsDevelopment = false;
        IsProd = false;
        NodeId = Guid.NewGuid();
    }

    public Guid NodeId { get; }
    public string Version { get; set; } = "latest";
    public string Resolved { get; set; }

    public string Integrity { get; set; }

    /// <summary>
    /// Dependencies of the dependency.
    /// </summary>
    public List<string> Dependencies { get; set; } = new();

    /// <summary>
    /// Optional dependencies of the dependency.
    /// </summary>
    public List<string> OptionalDependencies { get; set; } = new();

    /// <summary>
    /// A boolean indicating whether the dependency is a direct dependency of the project or not.
    /// </summary>
    public bool IsDirect { get; set; }


    /// <summary>
    /// A boolean indicating whether the dependency is an Prod dependency or not.
    /// </summary>
    public bool IsProd { get; set; }

    /// <summary>
    /// A boolean indicating whether the dependency is a Development dependency or not.
    /// </summary>    
    public bool IsDevelopment { get; set; }

    public IEnumerable<string> AllDependencies =>
        Dependencies.EmptyIfNull().Concat(OptionalDependencies.EmptyIfNull())
        .ToList();
}
