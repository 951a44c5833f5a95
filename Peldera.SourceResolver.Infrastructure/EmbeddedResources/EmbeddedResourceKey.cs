/*
 * Identifies an embedded resource by a short name plus a type whose namespace scopes the name and
 * whose assembly holds it. The constructor is protected, so instances come from derived types.
 */
using System.Reflection;

namespace Peldera.SourceResolver.Infrastructure.EmbeddedResources
{
    public class EmbeddedResourceKey
    {
        public string ResourceName { get; }
        public Type ResourceNamespaceType { get; }
        public Assembly ResourceAssembly => ResourceNamespaceType.Assembly;

        protected EmbeddedResourceKey(string resourceName, Type resourceNamespaceType)
        {
            ResourceName = resourceName;
            ResourceNamespaceType = resourceNamespaceType;
        }
    }
}
