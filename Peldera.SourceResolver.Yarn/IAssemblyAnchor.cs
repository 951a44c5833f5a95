namespace Peldera.SourceResolver.Yarn;

/// <summary>
/// Marks this assembly for the registrar's assembly scan.
/// </summary>
internal interface IAssemblyAnchor
{
}
