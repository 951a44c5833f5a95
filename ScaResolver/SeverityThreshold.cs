namespace ScaResolver;

/// <summary>
/// Lowest vulnerability severity that fails the scan (exit code 6); None (the default) never fails it.
/// </summary>
public enum SeverityThreshold
{
    Info = 1,
    Low,
    Medium,
    High,
    Critical,
    None
}
