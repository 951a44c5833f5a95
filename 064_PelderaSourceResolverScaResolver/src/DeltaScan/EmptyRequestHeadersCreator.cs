/*
 * Produces no request headers: both dictionary methods return a new empty dictionary on each call,
 * and the authentication method returns an empty pair.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.MicroserviceCommunication;

namespace Peldera.SourceResolver.ScaResolver.DeltaScan;

[ExcludeFromCodeCoverage]
public sealed class EmptyRequestHeadersCreator : IRequestHeadersCreator
{
    public Dictionary<string, string> CreateAllHeaders()
    {
        return new Dictionary<string, string>();
    }

    public Dictionary<string, string> CreateCorrelationHeaders()
    {
        return new Dictionary<string, string>();
    }

    public KeyValuePair<string, string> CreateBasicAuthenticationHeader()
    {
        // Both the key and the value are empty strings, not null.
        return new KeyValuePair<string, string>(string.Empty, string.Empty);
    }
}
