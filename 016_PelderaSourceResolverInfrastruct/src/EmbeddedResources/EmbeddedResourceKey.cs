/*
 * Identifies an embedded resource by name plus a type whose namespace scopes the name and whose
 * assembly holds it; the protected base constructor means keys are built as new
 * EmbeddedResourceKey<T>(name).
 */
using System.Reflection;

namespace Peldera.SourceResolver.Infrastructure.EmbeddedResources;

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

public sealed class EmbeddedResourceKey<TNamespaceProvider> : EmbeddedResourceKey
{
    public EmbeddedResourceKey(string resourceName)
        : base(resourceName, typeof(TNamespaceProvider))
    {
    }
}
