/*
 * Queries a GraphQL backend service for two kinds of scan results: container vulnerabilities
 * tallied by severity across paged results, and a precomputed risk summary. Both public methods
 * first refresh the authorization header on the one GraphQLHttpClient built in the constructor.
 * They then send requests built by the static query-body helpers. Any exception from getting the
 * header, from the transport or from an unexpected response shape is logged with the scan id and
 * turned into a null result, so callers must check for null rather than catch.
 */
using Peldera.Logging.Abstractions.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GraphQL;
using ScaAppClient.Dtos;
using ScaAppClient.ServiceClients.BffClient.Containers;
using GraphQL.Client.Http;
using ScaAppClient.ServiceClients.BffClient.RiskReport;
using System.Linq;
using ScaAppClient.ServiceClients.AccessControl;

namespace ScaAppClient.ServiceClients.BffClient
{
    public class BffServiceClient : IBffServiceClient
    {
        private readonly IExtendedLogger _logger;
        /// <summary>
        /// Reused by every call. Its default headers are rewritten by AddAuthorizationHeader, so
        /// all requests from this instance carry whatever header was set most recently.
        /// </summary>
        private readonly GraphQLHttpClient _client;
        private readonly IAccessControlClient _accessControlClient;

        public BffServiceClient(IExtendedLogger logger, IScaAppClientConfiguration clientConfiguration, IAccessControlClient accessControlClient)
        {
            _logger = logger;
            _accessControlClient = accessControlClient;
            // Responses are deserialized with Newtonsoft, so the JsonProperty attributes on the
            // DTOs decide how fields map.
            _client = new GraphQLHttpClient(new GraphQLHttpClientOptions
            {
                EndPoint = new Uri(clientConfiguration.ServerUrl + "/graphql/graphql")
            }, new GraphQL.Client.Serializer.Newtonsoft.NewtonsoftJsonSerializer());
        }

        /// <summary>
        /// Fetches the first page and reads totalCount from it. It then requests the remaining
        /// pages one after another and appends their items before counting. Example: totalCount 250
        /// gives totalPages 3, and the loop fetches skip 100 and skip 200 with take 100 each, so
        /// all 250 items are counted. The header is set once, before the first page, and reused for
        /// later pages.
        /// </summary>
        public async Task<ContainersRiskSummary> GetContainerVulnerabilitiesCountersAsync(Guid scanId)
        {
            try
            {
                await AddAuthorizationHeader();
                var containerVulnerabilitiesResponse =
                    await _client.SendQueryAsync<ContainerVulnerabilityResultsDto>(
                        CreateContainerCounterQueryBody(scanId));
                // Must equal the default take of 100 in CreateContainerCounterQueryBody, because
                // the first page is fetched with that default. A mismatch would make pages overlap
                // or leave gaps.
                var pageSize = 100;
                var totalCount = containerVulnerabilitiesResponse.Data.Lists.TotalCount;
                if (totalCount > pageSize)
                {
                    var totalPages = (int)Math.Ceiling(totalCount / (double)pageSize);
                    // Starts at 1 because page 0 is the initial response already held.
                    for (var page = 1; page < totalPages; page++)
                    {
                        var nextPageResponse = await _client.SendQueryAsync<ContainerVulnerabilityResultsDto>(
                            CreateContainerCounterQueryBody(scanId, pageSize * page, pageSize));
                        // Concat is lazy, so the items are enumerated only when counting runs. The
                        // chain grows by one link per page.
                        containerVulnerabilitiesResponse.Data.Lists.Items =
                            containerVulnerabilitiesResponse.Data.Lists.Items.Concat(nextPageResponse.Data.Lists.Items);
                    }
                }
                
                return CountContainerVulnerabilities(containerVulnerabilitiesResponse.Data.Lists.Items, new ContainersRiskSummary());
            }
            catch (Exception ex)
            {
                _logger.Error("Could not get container vulnerabilities counters from BFF service", ex,
                    new { scanId });
                // Null signals failure to the caller, and no partial counts are returned.
                return null;
            }
        }

        /// <summary>
        /// Increments the counters on the passed summary in place and returns that same instance.
        /// Severity is lowercased before comparison, so "HIGH" and "High" both count as high. Any
        /// other value, including "none", goes to UnknownVulnerabilityCount.
        /// </summary>
        private static ContainersRiskSummary CountContainerVulnerabilities(IEnumerable<ContainerVulnerabilityDto> results,
            ContainersRiskSummary containerVulnerabilitiesCounters)
        {
            foreach (var containerVulnerability in results)
            {
                switch (containerVulnerability.Severity.ToLower())
                {
                    case "critical":
                        containerVulnerabilitiesCounters.CriticalVulnerabilityCount++;
                        break;

                    case "high":
                        containerVulnerabilitiesCounters.HighVulnerabilityCount++;
                        break;

                    case "medium":
                        containerVulnerabilitiesCounters.MediumVulnerabilityCount++;
                        break;

                    case "low":
                        containerVulnerabilitiesCounters.LowVulnerabilityCount++;
                        break;

                    default:
                        containerVulnerabilitiesCounters.UnknownVulnerabilityCount++;
                        break;
                }
            }

            return containerVulnerabilitiesCounters;
        }

        /// <summary>
        /// skip and take default to the first page of 100. The query asks only for totalCount and
        /// each item's cve and severity, which is all the counting needs.
        /// </summary>
        private static GraphQLRequest CreateContainerCounterQueryBody(Guid scanId, int skip = 0, int take = 100)
        {
            return new GraphQLRequest
            {
                Query = "query ($scanId: UUID!, $take: Int!, $skip: Int!) { containerVulnerabilities (scanId: $scanId, take: $take, skip: $skip) { totalCount, items { cve, severity } } }",
                Variables = new
                {
                    scanId,
                    take,
                    skip
                }
            };
        }

        /// <summary>
        /// One request with no paging: the server returns aggregated counts. The summary is passed
        /// through unchanged, or null is returned on any failure.
        /// </summary>
        public async Task<RiskSummaryDto> GetRiskReportSummary(Guid scanId)
        {
            try
            {
                await AddAuthorizationHeader();
                var response = await _client.SendQueryAsync<RiskReportSummaryDto>(CreateRisksCounterQueryBody(scanId));
                return response.Data.RiskSummary;
            }
            catch (Exception ex)
            {
                _logger.Error("Could not get vulnerabilities counters from BFF service", ex,
                    new { scanId = scanId });
                return null;
            }
        }

        private static GraphQLRequest CreateRisksCounterQueryBody(Guid scanId)
        {
            return new GraphQLRequest
            {
                Query = "query ($scanId: UUID!) {\n  summary(scanId: $scanId) {\n    criticalVulnerabilityCount\n    highVulnerabilityCount\n    mediumVulnerabilityCount\n    lowVulnerabilityCount\n    noneVulnerabilityCount\n    totalPackages\n    directPackages\n    riskScore\n    totalOutdatedPackages\n    vulnerablePackages\n    criticalVulnerablePackages\n    highVulnerablePackages\n    mediumVulnerablePackages\n    lowVulnerablePackages\n    noneVulnerablePackages\n    totalPackagesWithLegalRisk\n    legalRisksCount {\n      critical\n      high\n      medium\n      low\n      none\n    }\n  }\n}",
                Variables = new
                {
                    scanId
                }
            };
        }

        /// <summary>
        /// Fetches a fresh header name and value on every call, then replaces that header in the
        /// client defaults. Remove comes first because DefaultRequestHeaders.Add appends rather
        /// than overwrites, so repeated calls would otherwise add a second value under the same
        /// name.
        /// </summary>
        private async Task AddAuthorizationHeader()
        {
            var (headerName, headerValue) = await _accessControlClient.GetAuthorizationHeaderAsync();

            _client.HttpClient.DefaultRequestHeaders.Remove(headerName);
            _client.HttpClient.DefaultRequestHeaders.Add(headerName, headerValue);
        }
    }
}
