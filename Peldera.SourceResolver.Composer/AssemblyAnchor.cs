namespace Peldera.SourceResolver.Composer;

/// <summary>
/// Marks this assembly for the registrar's type scan.
/// </summary>
internal sealed class AssemblyAnchor
{
}
