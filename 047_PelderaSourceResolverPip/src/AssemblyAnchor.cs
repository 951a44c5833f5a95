/*
 * Empty marker type whose assembly the Autofac module scans for registrations.
 */
namespace Peldera.SourceResolver.Pip;
internal sealed class AssemblyAnchor
{
}
