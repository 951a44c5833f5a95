/*
 * Checks that a string is an absolute http or https URL, returning true and logging a warning when
 * it is not.
 */
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Infrastructure.Extensions
{
    public static class ValidateUrlExtension
    {
        public static bool IsInvalidUrl(this string url, IExtendedLogger logger)
        {
            try
            {
                var urlIsValid = Uri.TryCreate(url, UriKind.Absolute, out var uriValue)
                                  && (uriValue.Scheme == Uri.UriSchemeHttp || uriValue.Scheme == Uri.UriSchemeHttps);
                if (urlIsValid)
                { 
                    return false;
                }

                logger.Warning("The defined url is not valid. Url: $" + url);
                return true;
            }
            catch (Exception e)
            {
                logger.Warning($"Unexpected error validating if the url is valid.", e);
                return true;
            }
        }
    }
}
