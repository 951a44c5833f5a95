/*
 * Declares the settings the client reads: server, app and authentication URLs, account, report
 * wait delay and retry limit, old-results threshold, engine send and receive timeouts, and proxies
 * keyed by type. Project teams and tags are the only settable members.
 */
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using System.Collections.Generic;

namespace ScaAppClient
{
    public enum ScanOrigin
    {
        Zip,
        Github,
        Cli
    };

    public interface IScaAppClientConfiguration
    {
        public int ScanReportWaitForFinishDelayInSeconds { get; }
        public int ScanReportMaxRetries { get; }
        public string Account { get; }
        public string ServerUrl { get; }
        public string ScaAppUrl { get; }
        public string AuthenticationServerUrl { get; }
        public IReadOnlyCollection<string> ProjectTeams { get; set; }
        public IReadOnlyCollection<string> ProjectTags { get; set; }
        public int OldResultsThresholdMinutes { get; }

        /// <summary>
        /// A dictionary allows at most one proxy entry per ProxyType.
        /// </summary>
        public IDictionary<ProxyType, Proxy> Proxies { get; }

        public int EngineResultsSendTimeOutMinutes { get; }

        public int EngineResultsReceiveTimeOutMinutes { get; }
     }
}
