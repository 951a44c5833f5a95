/*
 * A plain exception type that carries only a message.
 */
namespace ImageResolver.BusinessLogic.Exceptions;

public class ImageResolutionException : Exception
{
    public ImageResolutionException(string message) : base(message)
    {
    }
}
