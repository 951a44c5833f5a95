/*
 * Empty marker type; MavenRegistrarModule uses it to find this assembly.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.Maven;

[ExcludeFromCodeCoverage]
internal sealed class AssemblyAnchor
{
}
