namespace Peldera.SourceResolver;

/// <summary>
/// Marks this assembly for SourceResolverRegistrar's assembly scan.
/// </summary>
public sealed class AssemblyAnchor
{
}
