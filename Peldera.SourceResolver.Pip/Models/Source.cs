namespace Peldera.SourceResolver.PackageManagersDomain.Models;

/// <summary>
/// Names of the package sources, as used in metric labels and manifest pattern keys.
/// </summary>
internal enum Source
{
    Pip
}
