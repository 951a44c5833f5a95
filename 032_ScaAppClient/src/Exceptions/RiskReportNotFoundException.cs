using System;

namespace ScaAppClient.Exceptions
{
    /// <summary>
    /// Exception for a scan with no risk report
    /// </summary>
    public sealed class RiskReportNotFoundException : ScaAppClientException
    {
        /// <summary>
        /// The scan id is placed in the message to identify which scan had no report.
        /// </summary>
        public RiskReportNotFoundException(Guid scanId) : base($"A risk report was not found for scan {scanId}")
        { }
    }
}
