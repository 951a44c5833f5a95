/*
 * Wraps any value, null included, in an already completed Task.
 */
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Infrastructure.Utils;

public static class GenericExtensions
{
    public static Task<T> ToTask<T>(this T source)
    {
        return Task.FromResult(source);
    }
}
