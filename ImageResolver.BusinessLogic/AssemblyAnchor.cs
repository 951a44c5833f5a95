/*
 * An empty class; ContainerBuilderExtensions uses its type to find this assembly for type
 * scanning.
 */
namespace ImageResolver.BusinessLogic;

public class AssemblyAnchor
{
}
