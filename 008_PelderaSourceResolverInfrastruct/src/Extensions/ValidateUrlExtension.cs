/*
 * Reports a string as invalid unless it parses as an absolute http or https URI. A warning is
 * logged for every rejected value and for any unexpected error.
 */
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Infrastructure.Extensions;

public static class ValidateUrlExtension
{
    public static bool IsInvalidUrl(this string url, IExtendedLogger logger)
    {
        try
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uriResult)
                && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps))
            {
                return false;
            }

            logger.Warning("The defined url is not valid. Url: $" + url);
            return true;
        }
        catch (Exception e)
        {
            //Validation of url failed, we proceed with a warning.
            logger.Warning("Unexpected error validating if the url is valid.", e);
            return true;
        }
    }
}
