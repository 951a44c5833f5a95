using System.IO;

namespace Peldera.SourceResolver.PackageManagersDomain.Services;

/// <summary>
///     Responsible for storing constant strings related to configurations
/// </summary>
public static class ConfigurationsConstants
{
    public const string ConfigurationFilesFolderLegacy = ".dormevia.configurations";
    public static readonly string ConfigurationFolder = Path.Combine(".belvelio", "sca");
}
