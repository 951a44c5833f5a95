/*
 * Holds a distribution name and version with equality based on both fields, so equal pairs match
 * as set members or dictionary keys. ToString gives "name:version".
 */
namespace Peldera.SourceResolver.Docker.DistributionExtractor;

public sealed class DistributionDto : IEquatable<DistributionDto>
{
    public string Name { get; }
    public string Version { get; }

    public DistributionDto(string name, string version)
    {
        Name = name;
        Version = version;
    }

    public bool Equals(DistributionDto? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return Name == other.Name
               && Version == other.Version;
    }

    public override bool Equals(object? obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // Checks the runtime type before casting, so an object of any other type compares unequal
        // instead of throwing.
        return obj.GetType() == GetType() && Equals((DistributionDto)obj);
    }

    /// <summary>
    /// Built from the same two fields as Equals, so equal instances hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Name, Version);

    public override string ToString() => $"{Name}:{Version}";
}
