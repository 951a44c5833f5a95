/*
 * Mutable record of one scan run, covering timing, scanned path, package identity, scan arguments
 * and delta-scan settings.
 */
using System;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Infrastructure.ScanMetadata;

public sealed class ScanMetadata
{
    public DateTime? EndTime { get; init; }
    /// <summary>
    /// Defaults to the UTC time when the object is created unless an initializer sets it; EndTime
    /// stays null until supplied.
    /// </summary>
    public DateTime StartTime { get; init; } = DateTime.UtcNow;
    public string? ScanPath { get; set; }
    public string? PackageType { get; set; }
    public string? PackageName { get; set; }
    public string? PackageVersion { get; set; }
    /// <summary>
    /// Starts as a fresh ScanArguments instance rather than null, though the setter can later
    /// assign null.
    /// </summary>
    public ScanArguments? ScanArguments { get; set; } = new();
    public bool DeltaScan { get; set; }
    /// <summary>
    /// Defaults to Guid.Empty when not set.
    /// </summary>
    public Guid DeltaScanReferenceScanId { get; set; }

}
