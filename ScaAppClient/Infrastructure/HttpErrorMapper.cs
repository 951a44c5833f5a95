/*
 * Turns a failed RestSharp response into an exception. A 403 Forbidden gives ForbiddenException
 * and every other status gives ServiceRequestException, and both carry the response's
 * ErrorException as the inner exception.
 */
using System.Net;
using RestSharp;
using ScaAppClient.Exceptions;

namespace ScaAppClient.Infrastructure.Http.ErrorHandling
{
    /// <summary>The exception a failed call to an SCA service throws (set on every REST client by RestClientService).</summary>
    public static class HttpErrorMapper
    {
        public static Exception Map(IRestResponse response)
        {
            // TrimEnd drops the trailing space left when Content is empty, giving for example "GET
            // <uri> failed with 404 Not Found". A null Request leaves the method part blank.
            var message = $"{response.Request?.Method} {response.ResponseUri} failed with {(int)response.StatusCode} {response.StatusDescription} {response.Content}".TrimEnd();
            return response.StatusCode == HttpStatusCode.Forbidden
                ? new ForbiddenException(message, response.ErrorException)
                : new ServiceRequestException(message, response.ErrorException);
        }
    }

    public sealed class ServiceRequestException : ScaAppClientException
    {
        public ServiceRequestException(string message, Exception? innerException = null)
            : base(message, innerException)
        {
        }
    }
}

// Namespaces the client's files import.
namespace ScaAppClient.Infrastructure.Http { }
namespace ScaAppClient.Infrastructure.Logging { }
namespace ScaAppClient.Infrastructure.Retry { }
namespace ScaAppClient.ServiceClients.AccessControl.DTO { }
