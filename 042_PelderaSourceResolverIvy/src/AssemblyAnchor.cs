namespace Peldera.SourceResolver.Ivy
{
    // Marker class to anchor this assembly
    public sealed class AssemblyAnchor { }
}
