/*
 * Runs RestSharp requests synchronously, asynchronously, or asynchronously with a per-call
 * username and password.
 */
using RestSharp;

namespace Peldera.SourceResolver.Infrastructure.HttpRequests;

public interface IRestClient
{
    IRestResponse Execute(IRestRequest request);
    Task<IRestResponse> ExecuteAsync(IRestRequest request);
    Task<IRestResponse> ExecuteAsync(IRestRequest request, string username, string password);
}
