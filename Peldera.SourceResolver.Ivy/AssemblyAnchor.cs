/*
 * Declares an empty sealed class with only a public parameterless constructor and no state.
 */
namespace Peldera.SourceResolver.Ivy;

public sealed class AssemblyAnchor
{
	public AssemblyAnchor() { }
}
