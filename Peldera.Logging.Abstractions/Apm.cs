/*
 * APM front (Peldera.Logging.Apm.*). The APM server is switched off in this program, so a span
 * runs the wrapped call and returns its result, recording nothing.
 */
using Microsoft.AspNetCore.Builder;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.Logging.Apm.Extensions
{
    public static class ApmExtensions
    {
        public static IApplicationBuilder UseApm(this IApplicationBuilder applicationBuilder) => applicationBuilder;

        public static Task<T> CaptureSpanAsync<T>(this IExtendedLogger logger, string spanName, Func<Task<T>> action, string mainMethod = null) =>
            action();

        public static T CaptureSpan<T>(this IExtendedLogger logger, string spanName, Func<T> action, string mainMethod = null) =>
            action();
    }
}
