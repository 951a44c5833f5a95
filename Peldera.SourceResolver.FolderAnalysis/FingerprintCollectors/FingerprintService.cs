/*
 * Runs every injected collector whose pattern matches a file and gathers the fingerprints they
 * return, in collector order, dropping null results. A file that no collector accepts yields an
 * empty list. Separately, IsFingerprint tests a path against the fingerprint extensions read from
 * configuration at construction, without consulting any collector.
 */
using System.Runtime.CompilerServices;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.Extensions;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata.Fingerprints;

namespace Peldera.SourceResolver.FolderAnalysis.FingerprintCollectors;

public sealed class FingerprintService : IFingerprintService
{
    private readonly ScanFilePattern _fingerprintExtensions;
    private readonly IReadOnlyCollection<IFingerprintCollector> _fingerprintCollectors;
    private readonly IExtendedLogger _logger;

    public FingerprintService(IReadOnlyCollection<IFingerprintCollector> fingerprintCollectors, IExtendedLogger logger, ISourceResolverConfiguration sourceResolverConfiguration)
    {
        _fingerprintCollectors = fingerprintCollectors;
        _logger = logger;

        // The extensions are read once here, so configuration changes made after construction are
        // not seen by IsFingerprint.
        _fingerprintExtensions = sourceResolverConfiguration.GetFingerprintExtensions();
    }

    public async Task<IReadOnlyCollection<Fingerprint>> CollectFingerprintsAsync(string fullPath)
    {
        Ensure.NotNullOrWhitespace(nameof(fullPath), fullPath);
        Ensure.FileExists(fullPath);

        _logger.Debug($"Collecting fingerprints for \"{fullPath}\"", new { Path = fullPath });

        var fingerprints = new List<Fingerprint>();

        // Collectors run one after another for a file and each opens it separately, so a file
        // matched by two collectors is read twice.
        foreach (var fingerprintCollector in _fingerprintCollectors)
        {
            if (fingerprintCollector.ShouldCollectFingerprints(fullPath))
            {
                _logger.Debug($"Collecting fingerprints of type {fingerprintCollector.FingerprintType}", new { Path = fullPath, fingerprintCollector.FingerprintType });

                var collectFileFingerprint = await fingerprintCollector.CollectFileFingerprintAsync(fullPath);

                // A null comes from a failed read or hash in the collector. The file still keeps
                // the fingerprints from the other collectors.
                if (collectFileFingerprint != null)
                {
                    fingerprints.Add(collectFileFingerprint);
                }
            }
        }

        return fingerprints;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsFingerprint(string fullPath)
    {
        return _fingerprintExtensions.IsMatchingAnyPattern(fullPath);
    }
}
