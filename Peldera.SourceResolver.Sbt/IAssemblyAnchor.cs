namespace Peldera.SourceResolver.Sbt;

/// <summary>
/// Marks this assembly for the registrar's assembly scan.
/// </summary>
internal interface IAssemblyAnchor
{
}
