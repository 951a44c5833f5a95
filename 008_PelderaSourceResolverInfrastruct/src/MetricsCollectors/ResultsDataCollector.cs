/*
 * Writes counter metrics through the logger, each tagged with the project, scan and tenant from
 * the scan arguments read at construction. Simple counters carry only those tags. Manifest-level
 * counters, built by the private BuildMetric, also carry the package manager and manifest file.
 * The result-status variant maps a status name to a numeric value and adds the status itself as a
 * dimension.
 */
using Peldera.SourceResolver.Infrastructure.Utils;
using JetBrains.Annotations;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Metrics;
using Peldera.Logging.Metrics.Extensions;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using System.Collections.Generic;

namespace Peldera.SourceResolver.Infrastructure.MetricsCollectors
{
   [PublicAPI]
   public sealed class ResultsDataCollector : IResultsDataCollector
   {
      private readonly IExtendedLogger _logger;
      private readonly IScanArguments _scanArguments;

      public ResultsDataCollector(
          IScanArgumentsProvider scanArgumentsProvider,
          IExtendedLogger logger)
      {
         _logger = logger;
         _scanArguments = scanArgumentsProvider.GetScanArguments();
      }

      /// <summary>
      /// Unlike BuildMetric, this attaches no package manager or manifest file dimension.
      /// </summary>
      public void CollectSimpleCounter(string metricName, int value)
      {
         var metric = new ExtendedMetric(metricName)
         {
            Value = value,
            Type = MetricType.COUNTER,
            Dimensions = new Dictionary<string, string>
            {
               { "ProjectId", _scanArguments.ProjectId.ToString() },
               { "ScanId", _scanArguments.ScanId.ToString() },
               { "TenantId", _scanArguments.TenantId }
            }
         };

         _logger.WriteMetric(metric);
      }

      public void CollectCounterForManifestFile(string metricName, string manifestFile, int value,
      string packageManager)
      {
         var extendedMetric = BuildMetric(metricName, manifestFile, value, packageManager);

         _logger.WriteMetric(extendedMetric);
      }

      public void CollectResultStatusForManifestFile(
          string metricName,
          string manifestFile,
          string status,
          string packageManager)
      {
         // Status names are matched exactly and case-sensitively. Any unrecognised name, including
         // null, maps to 0, while the raw string is still recorded in the dimension added below.
         int value = status switch
         {
            // Full and partial results both count as done
            "FullResults" => 1,
            "PartialResults" => 1,
            "FailedToResolve" => 3,
            "ShouldNotBeResolved" => 4,
            "UserExcluded" => 5,
            "PrivateArtifactoryInaccessible" => 6,
            "PrerequisiteFailed" => 7,
            _ => 0
         };

         var extendedMetric = BuildMetric(metricName, manifestFile, value, packageManager);
         // This key is not among those BuildMetric creates, so this Add cannot collide.
         extendedMetric.Dimensions.Add("DependencyResolverStatus", status);

         _logger.WriteMetric(extendedMetric);
      }

      private IMetric BuildMetric(string metricName, string manifestFile, int value,
          string packageManager)
      {
         // A null manifest file or package manager is stored as a null dimension value rather than
         // rejected.
         var extendedMetric = new ExtendedMetric(metricName)
         {
            Value = value,
            Type = MetricType.COUNTER,
            Dimensions = new Dictionary<string, string>
            {
               { "ProjectId", _scanArguments.ProjectId.ToString() },
               { "PackageManager", packageManager},
               { "ScanId", _scanArguments.ScanId.ToString() },
               { "TenantId", _scanArguments.TenantId },
               { "ManifestFile", manifestFile }
            }
         };

         return extendedMetric;
      }
   }
}
