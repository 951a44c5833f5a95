/*
 * Maps the package type strings in syft's output to PackageManagerType, and turns the enum back
 * into a name by using the member's own name.
 */
namespace Peldera.ContainerPackageTypes;

/// <summary>The package managers whose packages syft finds in images; OS packages (deb, apk, rpm) are none of them.</summary>
public enum PackageManagerType
{
    None,
    Npm,
    Nuget,
    Maven,
    Python,
    Go,
    Ruby,
    Php,
    CocoaPods
}

public static class ContainerPackageTypesManager
{
    private static readonly Dictionary<string, PackageManagerType> SyftTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["npm"] = PackageManagerType.Npm,
        ["dotnet"] = PackageManagerType.Nuget,
        ["java-archive"] = PackageManagerType.Maven,
        ["jenkins-plugin"] = PackageManagerType.Maven,
        ["python"] = PackageManagerType.Python,
        ["go-module"] = PackageManagerType.Go,
        ["gem"] = PackageManagerType.Ruby,
        ["php-composer"] = PackageManagerType.Php,
        ["pod"] = PackageManagerType.CocoaPods
    };

    /// <summary>
    /// The lookup ignores case, so "DOTNET" gives Nuget. A null string, or a type with no entry
    /// such as "deb", gives null rather than None. Two keys, java-archive and jenkins-plugin, both
    /// give Maven.
    /// </summary>
    public static PackageManagerType? ConvertToPackageManagerType(string syftType) =>
        syftType != null && SyftTypes.TryGetValue(syftType, out var type) ? type : null;
}

public static class PackageTypeDictionaries
{
    public static string GetPackageManagerTypeName(PackageManagerType type) => type.ToString();
}
