/*
 * Takes the scoping type from the type argument, so lookups use TNamespaceProvider's namespace and
 * assembly.
 */
namespace Peldera.SourceResolver.Infrastructure.EmbeddedResources
{
    public sealed class EmbeddedResourceKey<TNamespaceProvider> : EmbeddedResourceKey
    {
        public EmbeddedResourceKey(string resourceName) : base(resourceName, typeof(TNamespaceProvider))
        {
        }
    }
}
