/*
 * Opens a key's embedded resource, named relative to its type's namespace within that type's
 * assembly; a missing resource throws InvalidOperationException instead of yielding null. The
 * caller disposes the stream.
 */
namespace Peldera.SourceResolver.Infrastructure.EmbeddedResources;

public static class EmbeddedResourceExtensions
{
    public static Stream OpenResourceStream(this EmbeddedResourceKey @this)
    {
        var stream = @this.ResourceAssembly.GetManifestResourceStream(@this.ResourceNamespaceType, @this.ResourceName);
        
        if (stream is null)
        {
            throw new InvalidOperationException(
                $"Cannot extract embedded resource {@this.ResourceName} from {@this.ResourceAssembly} assembly");
        }
            
        return stream;       
    }
}
