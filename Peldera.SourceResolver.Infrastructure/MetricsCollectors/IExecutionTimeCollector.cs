/*
 * Each method takes async work producing T plus a metric name and returns a Task<T>. Variants
 * attach a manifest file and package manager, a fallback marker that defaults to false, or an
 * optional dimensions dictionary. The Until variant takes a list of such delegates.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Infrastructure.MetricsCollectors
{
    public interface IExecutionTimeCollector
    {
        Task<T> CollectExecutionTimeAsync<T>(Func<Task<T>> method, string metricName);
        Task<T> CollectExecutionTimeForManifestFileAsync<T>(Func<Task<T>> method, string metricName,
            string manifestFile, string packageManager);
        Task<T> CollectExecutionTimeForManifestFileByFlowAsync<T>(Func<Task<T>> method, string metricName,
            string manifestFile, string packageManager, bool fallback = false);
        Task<T> CollectExecutionTimeForPackageManagerAsync<T>(Func<Task<T>> method, string metricName,
            Dictionary<string, string> dimensions = null);
        Task<T> CollectExecutionTimeForPackageManagerUntil<T>(IList<Func<Task<T>>> methods, string metricName,
            Dictionary<string, string> dimensions);
    }
}
