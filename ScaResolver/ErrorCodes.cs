namespace ScaResolver;

/// <summary>
/// Exit codes of a failed scan execution (beside the 3-8 and 10 that Program uses).
/// </summary>
public enum ErrorCodes
{
    ParsingError = 11,
    InsufficientPermissions = 12,
    PackageManagerError = 13
}
