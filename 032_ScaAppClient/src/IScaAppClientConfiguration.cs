using System.Collections.Generic;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.HttpRequests;

namespace ScaAppClient
{
    /// <summary>
    /// Holder for SCA app client configuration
    /// </summary>
    public interface IScaAppClientConfiguration
    {
        /// <summary>
        /// Gets the delay in seconds to wait for the Microservice to finish the scan execution.
        /// </summary>
        int ScanReportWaitForFinishDelayInSeconds { get; }

        /// <summary>
        /// Gets the maximum number of retries for the risk report can be downloaded.
        /// </summary>
        int ScanReportMaxRetries { get; }

        /// <summary>
        /// Microservice server Url
        /// </summary>
        string ServerUrl { get; }

        /// <summary>
        /// Authentication server Url
        /// </summary>
        string AuthenticationServerUrl { get; }

        /// <summary>
        /// Project teams array
        /// </summary>
        IReadOnlyCollection<string> ProjectTeams { get; }

        /// <summary>
        /// Old results threshold minutes
        /// </summary>
        int OldResultsThresholdMinutes { get; }

        /// <summary>
        /// Proxies
        /// </summary>
        IDictionary<ProxyType, Proxy> Proxies { get; }

        /// <summary>
        /// Timeout in minutes of sending the engine results.
        /// </summary>
        int EngineResultsSendTimeOutMinutes { get; }

        /// <summary>
        /// Timeout in minutes of receiving the scan report.
        /// </summary>
        int EngineResultsReceiveTimeOutMinutes { get; }
    }
}
