/*
 * Opens a resource scoped by T's namespace and assembly; the caller owns and disposes the stream,
 * and a missing resource throws.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.Infrastructure.EmbeddedResources
{
    [ExcludeFromCodeCoverage]
    public sealed class EmbeddedResourceProvider : IEmbeddedResourceProvider
    {
        public Stream GetResourceStream<T>(string resourceName)
        {
            return new EmbeddedResourceKey<T>(resourceName).OpenResourceStream();
        }
    }
}
