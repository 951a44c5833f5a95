namespace Peldera.SourceResolver.Gradle;

/// <summary>
/// Marks this assembly for the registrar's assembly scan.
/// </summary>
internal interface IAssemblyAnchor
{
}
