/*
 * Reachability probes over the project's IRestClient. Each probe sends one request, HEAD by
 * default, and returns true when the url is judged unreachable. The probes differ in how they
 * judge the response and how they treat a thrown exception.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using System.Net;
using RestMethod = RestSharp.Method;

namespace Peldera.SourceResolver.Infrastructure.Extensions
{
    public static class RestClientExtensions
    {
        /// <summary>
        /// The verdict comes from validateResponse, which receives the response and the url; the
        /// request gets a 5000 ms timeout, and any exception is logged as a warning and counted as
        /// unreachable.
        /// </summary>
        public static async Task<bool> IsUrlUnreachableWithTimeout(this IRestClient restClient, Func<RestSharp.IRestResponse, string, bool> validateResponse, IExtendedLogger logger, string url, RestMethod method = RestMethod.HEAD)
        {
            var request = new RestSharp.RestRequest(url, method)
            {
                Timeout = 5000
            };
            try
            {
                var response = await restClient.ExecuteAsync(request);
                return validateResponse(response, url);
            }
            catch (Exception e)
            {
                logger.Warning($"Unexpected error validating if the url is reachable.", e);
                return true;
            }
        }

        public static async Task<bool> UrlIsUnreachable(this IRestClient restClient, string url, RestMethod method = RestMethod.HEAD)
        {
            // The url is trimmed here, while the other two probes pass it through as given.
            var request = new RestSharp.RestRequest(url.Trim(), method);
            try
            {
                var restResponse = await restClient.ExecuteAsync(request);
                // Any status other than 200 OK counts as unreachable, and any exception does too.
                return restResponse.StatusCode != HttpStatusCode.OK;
            }
            catch (Exception)
            {
                return true;
            }
        }

        public static async Task<bool> UrlIsUnreachableAllow302Message(this IRestClient restClient, string url, RestMethod method = RestMethod.HEAD)
        {
            var request = new RestSharp.RestRequest(url, method);
            try
            {
                var restResponse = await restClient.ExecuteAsync(request);
                return restResponse.StatusCode != HttpStatusCode.OK;
            }
            catch (Exception e)
            {
                // An exception whose message contains the text 302 counts as reachable; any other
                // exception counts as unreachable.
                return !e.Message.Contains("302");
            }
        }
    }
}
