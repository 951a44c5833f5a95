/*
 * Declares the sbt-specific proxy builder, whose result is a string of sbt arguments.
 */
namespace Peldera.SourceResolver.Sbt.Proxy;

using PackageManagersDomain.Services;

public interface ISbtProxyBuilder : IProxyBuilder<string>
{
}
