/*
 * Each With method builds a copy through a with-expression, so calls chain and the instance they
 * start from is left unchanged. An example is
 * Empty.WithPackageManagerInfo("pip").WithLanguageInfo("python", null), which gives two filled
 * names and empty versions. Being a record, two instances with equal strings compare equal.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

/// <summary>
/// The versions of the package manager, tool and language an execution environment offers.
/// </summary>
public sealed record ExecutionEnvironmentInfo
{
    /// <summary>
    /// A single shared instance can be handed out because the properties are init-only and every
    /// With method returns a new object.
    /// </summary>
    public static ExecutionEnvironmentInfo Empty { get; } = new();

    /// <summary>
    /// Every string defaults to empty, and the With methods map null arguments to empty, so null
    /// only appears if an initializer sets it.
    /// </summary>
    public string PackageManager { get; init; } = string.Empty;
    public string PackageManagerVersion { get; init; } = string.Empty;
    public string AdditionalTool { get; init; } = string.Empty;
    public string AdditionalToolVersion { get; init; } = string.Empty;
    public string Language { get; init; } = string.Empty;
    public string LanguageVersion { get; init; } = string.Empty;
    public string LanguageVersionDefault { get; init; } = string.Empty;
    public string LanguageVersionConfiguration { get; init; } = string.Empty;
    public string LanguageVersionNumber { get; init; } = string.Empty;

    /// <summary>
    /// Both fields are replaced together, so calling WithPackageManagerInfo("npm") on an instance
    /// that had a version resets PackageManagerVersion to empty.
    /// </summary>
    public ExecutionEnvironmentInfo WithPackageManagerInfo(string packageManager, string? packageManagerVersion = null) =>
        this with { PackageManager = packageManager, PackageManagerVersion = packageManagerVersion ?? string.Empty };

    public ExecutionEnvironmentInfo WithAdditionalToolInfo(string additionalTool, string? additionalToolVersion) =>
        this with { AdditionalTool = additionalTool, AdditionalToolVersion = additionalToolVersion ?? string.Empty };

    /// <summary>
    /// All five language fields are written at once, so an optional argument that is left out
    /// clears any value an earlier call set.
    /// </summary>
    public ExecutionEnvironmentInfo WithLanguageInfo(string language, string? languageVersion, string? languageVersionDefault = null,
        string? languageVersionConfiguration = null, string? languageVersionNumber = null) =>
        this with
        {
            Language = language,
            LanguageVersion = languageVersion ?? string.Empty,
            LanguageVersionDefault = languageVersionDefault ?? string.Empty,
            LanguageVersionConfiguration = languageVersionConfiguration ?? string.Empty,
            LanguageVersionNumber = languageVersionNumber ?? string.Empty
        };
}
