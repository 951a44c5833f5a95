/*
 * Mutable record of one scan: where it ran, its arguments, its diagnostics and its package
 * details.
 */
using System;
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Infrastructure.ScanMetadata
{
    public sealed class ScanMetadata
    {
        /// <summary>
        /// Defaults to the UTC time at which the object is created. It can only be overridden in an
        /// object initializer.
        /// </summary>
        public DateTime StartTime { get; init; } = DateTime.UtcNow;

        public string ScanPath { get; set; }

        public ScanArguments ScanArguments { get; set; }

        public IDictionary<string, object> ScanDiagnostics { get; set; }

        public string PackageType { get; set; }

        public string PackageName { get; set; }

        public string PackageVersion { get; set; }
    }
}
