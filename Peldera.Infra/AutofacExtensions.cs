/*
 * Unwraps nested Autofac DependencyResolutionExceptions down to the innermost one, then rethrows
 * its inner exception, or that exception itself if it has none, keeping the original stack trace
 * through ExceptionDispatchInfo.
 */
using System.Runtime.ExceptionServices;
using Autofac.Core;

namespace Peldera.Infra
{
    public static class AutofacExtensions
    {
        public static void HandleAndThrow(this DependencyResolutionException dependencyResolutionException)
        {
            while (dependencyResolutionException.InnerException is DependencyResolutionException innerException)
            {
                dependencyResolutionException = innerException;
            }
            ExceptionDispatchInfo.Capture(dependencyResolutionException.InnerException ?? dependencyResolutionException)
                .Throw();
        }
    }
}
