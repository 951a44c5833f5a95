using JetBrains.Annotations;
using RestSharp;

namespace Peldera.SourceResolver.Infrastructure.HttpRequests;

[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
public static class RestRequestExtensions
{
    /// <summary>
    ///     Extension method to easily set the token for http request.
    /// </summary>
    /// <param name="restRequest"></param>
    /// <param name="type"></param>
    /// <param name="token"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public static T AuthorizeRequest<T>(this T restRequest, string type, string token) where T : IRestRequest
    {
        // For example type "Bearer" and token "t" give "Bearer t". Calling it again adds a second
        // header.
        restRequest.AddHeader("Authorization", type + " " + token);
        return restRequest;
    }
}
