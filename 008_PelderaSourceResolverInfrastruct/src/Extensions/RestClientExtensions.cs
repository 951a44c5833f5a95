using System.Net;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using RestSharp;
using IRestClient = Peldera.SourceResolver.Infrastructure.HttpRequests.IRestClient;

namespace Peldera.SourceResolver.Infrastructure.Extensions;

public static class RestClientExtensions
{
    public static async Task<bool> IsUrlUnreachableWithTimeout(this IRestClient restClient, Func<IRestResponse, string, bool> validateResponse,
        IExtendedLogger logger, string url)
    {
        RestRequest request = new RestRequest(url, Method.HEAD);
        request.Timeout = 5000;

        try
        {
            IRestResponse response = await restClient.ExecuteAsync(request);
            return validateResponse(response, url);
        }
        catch (WebException e)
        {
            //Validation of url failed, we proceed with a warning.
            logger.Warning("Unexpected error validating if the url is reachable.", e);
            return true;
        }
    }

    //We use head requests to not download all the nuget content in a nuget feed.
    public static bool UrlIsUnreachable(this IRestClient restClient, string url)
    {
        RestRequest request = new RestRequest(url, Method.HEAD);
        try
        {
            IRestResponse response = restClient.Execute(request);
            return response.StatusCode != HttpStatusCode.OK;
        }
        catch (WebException)
        {
            return true;
        }
    }

    //We use head requests to not download all the nuget content in a nuget feed.
    //A failure that reports a 302 redirect still counts as a reachable url.
    public static bool UrlIsUnreachableAllow302Message(this IRestClient restClient, string url)
    {
        RestRequest request = new RestRequest(url, Method.HEAD);
        try
        {
            IRestResponse response = restClient.Execute(request);
            return response.StatusCode != HttpStatusCode.OK;
        }
        catch (WebException e)
        {
            return !e.Message.Contains("302");
        }
    }
}
