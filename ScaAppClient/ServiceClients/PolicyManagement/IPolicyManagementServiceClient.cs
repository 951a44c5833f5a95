/*
 * Returns the policy evaluations for a scan as a read-only collection, matching the signature of
 * IScaAppClient.GetPolicyEvaluationAsync.
 */
using ScaAppClient.ServiceClients.PolicyManagement.DTO;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ScaAppClient.ServiceClients.PolicyManagement
{
    public interface IPolicyManagementServiceClient
    {
        Task<IReadOnlyCollection<PolicyDto>> GetPolicyEvaluationAsync(Guid scanId);
    }
}
