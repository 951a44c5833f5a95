/*
 * Defines the one filename pattern, gradle.lockfile, that selects files for quick Gradle
 * resolution.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.Gradle;

public sealed class Constants
{   
    public static readonly ScanFilePattern LockFilePattern= new([
        new FilenamePatterMatchingOption("gradle.lockfile", false)
    ]);
}
