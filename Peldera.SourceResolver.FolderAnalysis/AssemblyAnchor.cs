/*
 * Declares an empty sealed class with no members, so it has no state or behavior of its own.
 */
namespace Peldera.SourceResolver.FolderAnalysis;

public sealed class AssemblyAnchor
{
}
