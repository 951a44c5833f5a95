namespace Peldera.SourceResolver.Infrastructure.ScanMetadata;

public static class PrivateDependencyType
{
    /// <summary>
    /// No type (null or empty) is valid; otherwise it must name a package manager (<see cref="DependencyType"/>).
    /// </summary>
    public static void Validate(string? privateDependencyType)
    {
        if (!string.IsNullOrEmpty(privateDependencyType) &&
            !Enum.GetNames<DependencyType>().Contains(privateDependencyType, StringComparer.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"Unknown private dependency type: {privateDependencyType}", nameof(privateDependencyType));
        }
    }
}
