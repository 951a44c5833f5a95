/*
 * Empty type that exists only so its assembly can be located for type scanning.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.Pip;

[SuppressMessage("Minor Code Smell", "S2094:Classes should not be empty", Justification = "This is assembly anchor")]
internal sealed class AssemblyAnchor
{
}
