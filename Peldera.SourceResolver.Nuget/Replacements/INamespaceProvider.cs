/*
 * Declares a member-less internal interface, visible only inside this assembly.
 */
namespace Peldera.SourceResolver.Nuget.Replacements;

internal interface INamespaceProvider
{
}
