namespace Peldera.SourceResolver.GoModules;

public static class Constants
{
    /// <summary>
    /// File names for a Go module's manifest and its checksum lock file.
    /// </summary>
    public const string ManifestFileName = "go.mod";
    public const string LockFileName = "go.sum";
}
