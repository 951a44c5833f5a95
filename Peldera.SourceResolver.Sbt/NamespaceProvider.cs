/*
 * Type anchor for embedded resource lookups; the private constructor prevents instances.
 */
namespace Peldera.SourceResolver.Sbt;

public sealed class NamespaceProvider
{
    private NamespaceProvider() { }
}
