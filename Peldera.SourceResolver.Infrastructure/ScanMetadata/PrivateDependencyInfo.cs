/*
 * Immutable holder for the name, version and type strings of a private dependency.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.Infrastructure.ScanMetadata;


[ExcludeFromCodeCoverage]
public class PrivateDependencyInfo : IPrivateDependencyInfo
{
    /// <summary>
    /// The parameterless form sets all three values to empty strings rather than null.
    /// </summary>
    public PrivateDependencyInfo() : this(string.Empty, string.Empty, string.Empty)
    {
    }

    /// <summary>
    /// Values are stored without any validation, so a null argument stays null.
    /// </summary>
    public PrivateDependencyInfo(string privateDependencyName, string privateDependencyVersion, string privateDependencyType)
    {
        PrivateDependencyName = privateDependencyName;
        PrivateDependencyVersion = privateDependencyVersion;
        PrivateDependencyType = privateDependencyType;
    }

    public string PrivateDependencyName { get; }
    public string PrivateDependencyVersion { get; }
    public string PrivateDependencyType { get; }
}
