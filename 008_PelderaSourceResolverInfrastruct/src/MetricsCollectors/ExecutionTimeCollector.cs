/*
 * Times asynchronous operations and writes each duration as a millisecond metric through the
 * logger. Every public method builds a metric tagged with the project, scan and tenant from the
 * scan arguments. It then adds its own dimensions, such as manifest file, package manager or flow,
 * and hands the operation to CollectExecutionTime. That method awaits the operation and records
 * the elapsed time whether it succeeds or throws. The operation's result, or its exception, passes
 * back to the caller unchanged.
 */
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics;
using Peldera.Logging.Metrics.Extensions;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Infrastructure.MetricsCollectors
{
   [PublicAPI]
   public sealed class ExecutionTimeCollector : IExecutionTimeCollector
   {
      private readonly IExtendedLogger _logger;
      private readonly IScanArguments _scanArguments;

      public ExecutionTimeCollector(IScanArgumentsProvider scanArgumentsProvider, IExtendedLogger logger)
      {
         _logger = logger;
         _scanArguments = scanArgumentsProvider.GetScanArguments();
      }

      public async Task<T> CollectExecutionTimeAsync<T>(
          Func<Task<T>> method,
          string metricName)
      {
         var extendedMetric = BuildMetric(metricName);
         return await CollectExecutionTime(method, extendedMetric);
      }

      public async Task<T> CollectExecutionTimeForManifestFileAsync<T>(
          Func<Task<T>> method,
          string metricName,
          string manifestFile,
          string packageManager)
      {
         var extendedMetric = BuildMetric(metricName);
         extendedMetric.Dimensions.Add("ManifestFile", manifestFile);
         extendedMetric.Dimensions.Add("PackageManager", packageManager);

         var executionTime = await CollectExecutionTime(method, extendedMetric);
         return executionTime;
      }

      public async Task<T> CollectExecutionTimeForManifestFileByFlowAsync<T>(
          Func<Task<T>> method,
          string metricName,
          string manifestFile,
          string packageManager,
          bool fallback = false)
      {
         var extendedMetric = BuildMetric(metricName);

         extendedMetric.Dimensions.Add("ManifestFile", manifestFile);
         extendedMetric.Dimensions.Add("PackageManager", packageManager);
         // The Flow dimension is "Fallback" when fallback is true and "Normal" otherwise, so the
         // two paths for one manifest can be told apart.
         var flow = !fallback ? "Normal" : "Fallback";
         extendedMetric.Dimensions.Add("Flow", flow);

         var executionTime = await CollectExecutionTime(method, extendedMetric);
         return executionTime;
      }

      public async Task<T> CollectExecutionTimeForPackageManagerAsync<T>(
          Func<Task<T>> method,
          string metricName,
          string packageManager)
      {
         var extendedMetric = BuildMetric(metricName);
         extendedMetric.Dimensions.Add("PackageManager", packageManager);
         var executionTime = await CollectExecutionTime(method, extendedMetric);
         return executionTime;
      }

      /// <summary>
      /// Callers add further dimensions with Dictionary.Add, so adding ProjectId, ScanId or
      /// TenantId again would throw an ArgumentException.
      /// </summary>
      private IMetric BuildMetric(string metricName)
      {
         return new ExtendedMetric(metricName)
         {
            Dimensions = new Dictionary<string, string>
            {
               { "ProjectId", _scanArguments.ProjectId.ToString() },
               { "ScanId",  _scanArguments.ScanId.ToString()},
               { "TenantId", _scanArguments.TenantId }
            },
            Measurements = new Dictionary<string, double>()
         };
      }

      private async Task<T> CollectExecutionTime<T>(
          Func<Task<T>> method,
          IMetric metric)
      {
         // Start and end both read the same shared elapsed-milliseconds counter, so the duration
         // is a difference: a start of 1200 and an end of 1450 give a value of 250.
         var startTime = SourceResolverWatch.ElapsedMilliseconds;

         try
         {
            var result = await method();
            WriteExecutionTimeMetricInMilliseconds(metric, startTime);

            return result;
         }
         catch (Exception e)
         {
            // The metric is written before rethrowing so that failed runs are timed too. Here the
            // exception is only logged at debug level.
            WriteExecutionTimeMetricInMilliseconds(metric, startTime);
            _logger.Debug("Unhandled exception!", e);
            throw;
         }
      }

      private void WriteExecutionTimeMetricInMilliseconds(IMetric metric, long startTime)
      {
         metric.Value = SourceResolverWatch.ElapsedMilliseconds - startTime;
         metric.Type = MetricType.TIME_IN_MILLISECONDS;
         _logger.WriteMetric(metric);
      }
   }
}
