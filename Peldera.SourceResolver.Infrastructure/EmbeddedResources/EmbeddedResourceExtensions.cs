/*
 * Lists and opens manifest resources of the assembly that defines a given type. A resource is
 * found either by its full manifest name or through an EmbeddedResourceKey, whose type supplies
 * both the assembly and a namespace prefix. A missing resource becomes an
 * InvalidOperationException that names the resource and the assembly.
 */
using System.Reflection;

namespace Peldera.SourceResolver.Infrastructure.EmbeddedResources
{
    public static class EmbeddedResourceExtensions
    {
        public static IEnumerable<string> GetResourceNames(this Type @this)
        {
            var resourceNames = @this.Assembly.GetManifestResourceNames();
            if (resourceNames == null)
            {
                throw new InvalidOperationException($"Cannot extract embedded resources from {@this.Assembly} assembly");
            }

            return resourceNames;
        }

        public static Stream OpenResourceStream(this Type @this, string resourceName)
        {
            // Here resourceName must be the full manifest name, including any namespace prefix.
            var stream = @this.Assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                throw new InvalidOperationException($"Cannot extract embedded resource {resourceName} from {@this.Assembly} assembly");
            }

            return stream;
        }

        public static Stream OpenResourceStream(this EmbeddedResourceKey @this)
        {
            // This overload prefixes the name with the key type's namespace, so a key typed A.B.C
            // with name x.json looks up A.B.x.json.
            var stream = @this.ResourceAssembly.GetManifestResourceStream(@this.ResourceNamespaceType, @this.ResourceName);
            if (stream == null)
            {
                throw new InvalidOperationException($"Cannot extract embedded resource {@this.ResourceName} from {@this.ResourceAssembly} assembly");
            }

            return stream;
        }
    }
}
