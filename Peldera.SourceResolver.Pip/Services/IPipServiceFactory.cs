/*
 * Declares a factory that returns a new pip service on each call.
 */
namespace Peldera.SourceResolver.Pip.Services
{
    public interface IPipServiceFactory
    {
        IPipService Create();
    }
}
