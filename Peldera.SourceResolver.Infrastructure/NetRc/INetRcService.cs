/*
 * Executes a RestSharp request through the project's own IRestClient. The using alias keeps that
 * name from clashing with RestSharp's IRestClient.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using RestSharp;
using IRestClient = Peldera.SourceResolver.Infrastructure.HttpRequests.IRestClient;

namespace Peldera.SourceResolver.Infrastructure.NetRc
{
    public interface INetRcService
    {
        Task<IRestResponse> RequestCall(IRestClient httpClient, RestRequest request);
    }
}
