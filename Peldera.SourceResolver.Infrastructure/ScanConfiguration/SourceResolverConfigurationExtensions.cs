/*
 * Turns the comma-separated FingerprintExtensions setting into a ScanFilePattern of wildcard file
 * patterns.
 */
namespace Peldera.SourceResolver.Infrastructure.ScanConfiguration;

public static class SourceResolverConfigurationExtensions
{
    public static ScanFilePattern GetFingerprintExtensions(this ISourceResolverConfiguration sourceResolverConfiguration)
    {
        // Empty entries are dropped and each entry is trimmed before the star is added, so " .dll,
        // ,.jar" yields "*.dll" and "*.jar".
        var extensions = sourceResolverConfiguration.FingerprintExtensions
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(ext => $"*{ext}")
            .ToArray();

        return new ScanFilePattern(extensions);
    }
}
