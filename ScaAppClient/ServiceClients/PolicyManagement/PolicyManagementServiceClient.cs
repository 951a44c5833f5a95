/*
 * Fetches policy evaluation results for a scan from the policy management service over REST. A
 * rest client is created per call, and a request adapter attaches the scan id as the reportId
 * query parameter. The GET goes to the policy-evaluation path under the configured base URL with
 * error logging turned off. A result rejected by the IsNullOrEmpty check is replaced by a new
 * empty list after an info log, so that branch never hands null to callers.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.MicroserviceCommunication.ApiClient;
using Peldera.Infra;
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
            IExtendedLogger logger)
        {
            _logger = logger;
            _restClientService = restClientService;
            _baseUrl = clientConfiguration.ServerUrl + "/policy-management";
        }

        public async Task<IReadOnlyCollection<PolicyDto>> GetPolicyEvaluationAsync(Guid scanId)
        {
            var client = await _restClientService.CreateRestClient();
            client
                .AddRestRequestAdapter(request =>
                {
                    request.AddQueryParameter("reportId", scanId.ToString());
                });

            var policyEvaluationResult = await client
                .WithoutErrorLogs()
                .Get<List<PolicyDto>>(_baseUrl, "policy-evaluation");
            if (!policyEvaluationResult.IsNullOrEmpty())
            {
                return policyEvaluationResult;
            }
            
            _logger.Info("No policies received from policy management service");
            return new List<PolicyDto>();
        }
    }
}
