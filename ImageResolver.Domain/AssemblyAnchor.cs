/*
 * An empty class whose type lets registration find and scan this assembly.
 */
namespace ImageResolver.Domain;

public class AssemblyAnchor
{
}
