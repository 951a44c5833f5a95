namespace Peldera.SourceResolver.Infrastructure.ScanConfiguration;

public static class SourceResolverConfigurationExtensions
{
    public static ScanFilePattern GetFingerprintExtensions(this ISourceResolverConfiguration sourceResolverConfiguration)
    {
        var extensions = sourceResolverConfiguration.FingerprintExtensions
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(ext => $"*{ext}")
            .ToArray();

        var fingerprintFilePattern = new ScanFilePattern(extensions);

        return fingerprintFilePattern;
    }
}
