/*
 * Fixes the generic proxy builder's output type to a sequence of Maven proxy models.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Maven.Proxy
{
    public interface IMavenProxyBuilder : IProxyBuilder<IEnumerable<Models.Proxy>>
    {
    }
}
