/*
 * Carries a scan's start time, which defaults to the UTC time of creation, together with its path,
 * its arguments and a diagnostics map that stays null until set.
 */
using System;
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Infrastructure.ScanMetadata;

public sealed class ScanMetadata
{
    public DateTime StartTime { get; set; } = DateTime.UtcNow;
    public string ScanPath { get; set; }
    public ScanArguments ScanArguments { get; set; }
    public IDictionary<string, object> ScanDiagnostics { get; set; }
}
