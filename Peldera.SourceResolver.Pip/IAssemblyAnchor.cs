namespace Peldera.SourceResolver.Pip;

/// <summary>
/// Marks this assembly for the registrar's type scan and for its embedded resources.
/// </summary>
internal interface IAssemblyAnchor
{
}
