/*
 * Plain data shapes for a policy evaluation result. Each policy carries its own violation flag,
 * the rules it contains with their own flags, and an actions object holding a BreakBuild flag.
 */
using System;
using System.Collections.Generic;

namespace ScaAppClient.ServiceClients.PolicyManagement.DTO
{
    public class ActionsDto
    {
        public bool BreakBuild { get; set; }
    }

    public class PolicyDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsViolated { get; set; }
        public List<RuleDto> Rules { get; set; }
        public ActionsDto Actions { get; set; }
    }

    public class RuleDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsViolated { get; set; }
    }
}
