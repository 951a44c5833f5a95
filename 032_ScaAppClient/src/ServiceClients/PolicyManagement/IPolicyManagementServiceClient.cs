using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;

namespace ScaAppClient.ServiceClients.PolicyManagement
{
    /// <summary>
    /// Represents the policy management service client
    /// </summary>
    public interface IPolicyManagementServiceClient
    {
        /// <summary>
        /// Gets the policy report for the specified scan.
        /// </summary>
        Task<IReadOnlyCollection<PolicyDto>> GetPolicyEvaluationAsync(Guid scanId);
    }
}
