/*
 * Wraps RestSharp request execution, optionally with basic-auth credentials, along with header
 * removal and URI building. It also defines the ProxyType enum.
 */
using System;
using System.Threading.Tasks;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using RestSharp;

namespace Peldera.SourceResolver.Infrastructure.HttpRequests
{
    public interface IRestClient
    {
        Task<IRestResponse> ExecuteAsync(RestRequest request);
        Task<IRestResponse> ExecuteAsync(RestRequest request, string username, string password);
        void AddBasicAuthentication(RestRequest request, string username, string password);
        void RemoveHeader(RestRequest request, string header);
        Uri BuildUri(RestRequest request);
    }

    public enum ProxyType
    {
        HTTP,
        HTTPS,
        /// <summary>
        /// Http and Https are aliases that share the values of HTTP and HTTPS, so both spellings
        /// compare equal.
        /// </summary>
        Http = HTTP,
        Https = HTTPS
    }
}
