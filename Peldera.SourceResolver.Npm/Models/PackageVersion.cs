/*
 * An immutable major/minor pair for a tool version; Empty builds a fresh 0.0 instance on each
 * read.
 */
namespace Peldera.SourceResolver.Npm.Models;

public sealed class PackageVersion
{
    public int Major { get; }
    public int Minor { get; }

    public PackageVersion(int major, int minor)
    {
        Major = major;
        Minor = minor;
    }

    public static PackageVersion Empty => new(0, 0);
}
