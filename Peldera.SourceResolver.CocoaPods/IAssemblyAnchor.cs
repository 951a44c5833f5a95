namespace Peldera.SourceResolver.CocoaPods;

/// <summary>
/// Marks this assembly for the registrar's type scan.
/// </summary>
internal interface IAssemblyAnchor
{
}
