/*
 * Creates REST clients asynchronously: a microservice client state, and a RestSharp client for a
 * given base address with authentication enabled unless useAuth is false.
 */
using Peldera.MicroserviceCommunication.ApiClient;
using RestSharp;
using System.Threading.Tasks;

namespace ScaAppClient
{
    public interface IRestClientService
    {
        public Task<IMicroserviceRestClientState> CreateRestClient();
        public Task<RestClient> CreateHttpClient(string baseAddress, bool useAuth = true);
    }
}
