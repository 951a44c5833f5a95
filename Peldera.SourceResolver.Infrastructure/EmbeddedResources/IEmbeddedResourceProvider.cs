/*
 * Returns a stream for a named resource, with a type argument T.
 */
using System.IO;

namespace Peldera.SourceResolver.Infrastructure.EmbeddedResources
{
    public interface IEmbeddedResourceProvider
    {
        Stream GetResourceStream<T>(string resourceName);
    }
}
