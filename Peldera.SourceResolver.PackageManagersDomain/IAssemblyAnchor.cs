namespace Peldera.SourceResolver.PackageManagersDomain;

/// <summary>
/// Marks this assembly, so its registrar can scan it.
/// </summary>
public interface IAssemblyAnchor
{
}
