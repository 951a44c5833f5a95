/*
 * Empty type whose only shown use is locating this assembly for container registration.
 */
namespace Peldera.SourceResolver.Maven;

internal sealed class AssemblyAnchor
{
}
