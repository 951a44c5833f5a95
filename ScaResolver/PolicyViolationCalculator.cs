/*
 * Decides whether a build should break: true when any policy is both violated and has BreakBuild
 * set in its actions, while a null collection or null Actions counts as not breaking.
 */
using System.Collections.Generic;
using System.Linq;
using ScaAppClient;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;

namespace ScaResolver
{
    public static class PolicyViolationCalculator
    {
        public static bool ShouldBreakBuild(IEnumerable<PolicyDto> policies)
        {
            return policies?.Any(p => p.IsViolated && p.Actions?.BreakBuild == true) == true;
        }
    }
}
