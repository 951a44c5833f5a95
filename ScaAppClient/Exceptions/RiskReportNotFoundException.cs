/*
 * Exception raised when no risk report exists for a scan; the message names the scan id.
 */
#region Usings

#endregion

namespace ScaAppClient.Exceptions;

public sealed class RiskReportNotFoundException : ScaAppClientException
{
    public RiskReportNotFoundException(Guid scanId) : base($"A risk report was not found for scan {scanId}")
    {
    }
}
