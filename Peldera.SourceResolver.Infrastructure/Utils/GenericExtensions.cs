/*
 * Wraps any value in an already completed Task.
 */
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Infrastructure.Utils;

public static class GenericExtensions
{
    public static Task<T> ToTask<T>(this T source) => Task.FromResult(source);
}
