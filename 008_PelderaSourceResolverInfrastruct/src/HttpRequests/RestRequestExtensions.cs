/*
 * Adds an Authorization header of the form "type token", e.g. "Bearer abc", and returns the same
 * request for chaining.
 */
using RestSharp;

namespace Peldera.SourceResolver.Infrastructure.HttpRequests;

public static class RestRequestExtensions
{
    public static T AuthorizeRequest<T>(this T restRequest, string type, string token) where T : IRestRequest
    {
        restRequest.AddHeader("Authorization", $"{type} {token}");
        return restRequest;
    }
}
