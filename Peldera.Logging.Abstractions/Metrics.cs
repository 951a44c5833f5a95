/*
 * Metrics front (Peldera.Logging.Metrics.*). Metrics are switched off in this program
 * (EnableMetrics = false), so writing or sending a metric records nothing.
 */
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.Logging.Metrics
{
    public enum MetricType
    {
        Count,
        Timer,
        Event,
        Gauge
    }

    public interface IMetric
    {
        string Name { get; }
        double Value { get; set; }
        MetricType Type { get; set; }
        Dictionary<string, string> Dimensions { get; set; }
        Dictionary<string, double> Measurements { get; set; }
    }

    /// <summary>
    /// Dimensions and Measurements start as empty dictionaries, so builders can add to them at
    /// once.
    /// </summary>
    public class ExtendedMetric : IMetric
    {
        public ExtendedMetric(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public double Value { get; set; }
        public MetricType Type { get; set; }
        public Dictionary<string, string> Dimensions { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, double> Measurements { get; set; } = new Dictionary<string, double>();
    }
}

namespace Peldera.Logging.Metrics.Extensions
{
    public static class MetricExtensions
    {
        /// <summary>
        /// Send reaches this empty body, so the filled metric goes no further.
        /// </summary>
        public static void WriteMetric(this IExtendedLogger logger, IMetric metric)
        {
        }

        /// <summary>
        /// Each call starts a new metric, so builders never share dimensions.
        /// </summary>
        public static MetricBuilder BuildMetric(this IExtendedLogger logger, string name) =>
            new MetricBuilder(logger, new ExtendedMetric(name));
    }

    /// <summary>
    /// Fills one metric in place. Every setter returns the same builder so calls chain, and Send
    /// may be called repeatedly with the same object.
    /// </summary>
    public sealed class MetricBuilder
    {
        private readonly IExtendedLogger _logger;
        private readonly ExtendedMetric _metric;

        /// <summary>
        /// Internal, so outside this assembly only BuildMetric creates builders.
        /// </summary>
        internal MetricBuilder(IExtendedLogger logger, ExtendedMetric metric)
        {
            _logger = logger;
            _metric = metric;
        }

        public MetricBuilder WithDimension(string name, string value)
        {
            // Setting a dimension again replaces its value.
            _metric.Dimensions[name] = value;
            return this;
        }

        public MetricBuilder WithCountValue(double count) => WithValue(count, MetricType.Count);

        public MetricBuilder WithMillisecondsValue(double milliseconds) => WithValue(milliseconds, MetricType.Timer);

        public void Send() => _logger.WriteMetric(_metric);

        /// <summary>
        /// Value and Type are set together, so the last call wins:
        /// WithCountValue(3).WithMillisecondsValue(12) leaves a Timer of 12.
        /// </summary>
        private MetricBuilder WithValue(double value, MetricType type)
        {
            _metric.Value = value;
            _metric.Type = type;
            return this;
        }
    }
}
