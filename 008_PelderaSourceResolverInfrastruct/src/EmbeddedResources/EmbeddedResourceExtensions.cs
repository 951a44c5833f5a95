/*
 * Opens a manifest resource stream located by the key's assembly, namespace type and name. It
 * throws InvalidOperationException instead of returning null when the resource is missing.
 */
namespace Peldera.SourceResolver.Infrastructure.EmbeddedResources;

public static class EmbeddedResourceExtensions
{
    public static Stream OpenResourceStream(this EmbeddedResourceKey @this)
    {
        var result = @this.ResourceAssembly.GetManifestResourceStream(@this.ResourceNamespaceType, @this.ResourceName);
        if (result is null)
        {
            throw new InvalidOperationException($"Cannot extract embedded resource {@this.ResourceName} from {@this.ResourceAssembly} assembly");
        }

        return result;
    }
}
