using System.Threading.Tasks;

namespace ScaAppClient
{
    /// <summary>
    /// The microservice rest Client service interface
    /// </summary>
    public interface IRestClientService
    {
        /// <summary>
        /// Creates the rest client
        /// </summary>
        /// <returns>A task</returns>
        public Task<Peldera.MicroserviceCommunication.ApiClient.IMicroserviceRestClientState> CreateRestClient();

        /// <summary>
        /// Creates the WS rest client
        /// </summary>
        /// <returns>A task with the WS rest client</returns>
        public Task<RestSharp.RestClient> CreateHttpClient(string baseAddress);
    }
}
