/*
 * Fetches policy evaluation results for one scan from the policy management service. The
 * constructor fixes the endpoint from the configured server URL. Each call creates a fresh REST
 * client, attaches the scan id as a query parameter and returns the decoded policies.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.MicroserviceCommunication.ApiClient;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;

namespace ScaAppClient.ServiceClients.PolicyManagement
{
    public class PolicyManagementServiceClient : IPolicyManagementServiceClient
    {
        private readonly IRestClientService _restClientService;
        private readonly IExtendedLogger _logger;
        private readonly string _baseUrl;

        public PolicyManagementServiceClient(
            IScaAppClientConfiguration clientConfiguration,
            IRestClientService restClientService,
            IExtendedLogger logger
        )
        {
            _logger = logger;
            _restClientService = restClientService;
            _baseUrl = clientConfiguration.ServerUrl + "/policy-management";
        }

        public async Task<IReadOnlyCollection<PolicyDto>> GetPolicyEvaluationAsync(Guid scanId)
        {
            var client = await _restClientService.CreateRestClient();
            // The scan id travels as the reportId query parameter, e.g. GET
            // {ServerUrl}/policy-management/policy-evaluation?reportId={scanId}.
            client.AddRestRequestAdapter(req => req.AddQueryParameter("reportId", scanId.ToString()));

            var policies = await client
                .WithoutErrorLogs()
                .Get<List<PolicyDto>>(_baseUrl, "policy-evaluation");

            // A response the extension reports as null or empty becomes a logged info message and
            // a new empty list.
            if (!policies.IsNullOrEmpty())
            {
                return policies;
            }

            _logger.Info("No policies received from policy management service");
            return new List<PolicyDto>();
        }
    }
}
