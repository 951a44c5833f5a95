/*
 * Declares optional per-package-manager image overrides, bound through RegisterConfiguration. Each
 * setting defaults to an empty string, and ExecutionEnvironmentDataProvider treats null or empty
 * as "use the environment's default image from the configured registry". Setting a value replaces
 * that default for every request of the matching environment.
 */
using Peldera.Infra;

namespace Peldera.SourceResolver.CommandExecution.Container.ContainerManagement;

public interface IPackageManagerImagesConfiguration
{
    /// <summary>
    /// Shared by the Npm7, Npm6 and Lerna environments.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string NpmImage { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string ComposerImage { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string BowerImage { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string MavenImage { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string CocoaPodsImage { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string CpanImage { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string GoModulesImage { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string IvyImage { get; }

    /// <summary>
    /// The Gradle, Poetry, Pip and NuGet settings are per toolchain version, each mapped to exactly
    /// one environment type.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string GradleJdk8Image { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string GradleJdk11Image { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string GradleJdk17Image { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string GradleJdk21Image { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string PoetryPython311Image { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string PoetryPython312Image { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string PoetryPython313Image { get; }

    /// <summary>
    /// Used for the RubyGems environment.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string RubyImage { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string SbtImage { get; }

    /// <summary>
    /// Used only by Yarn, separate from NpmImage.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string YarnImage { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string NugetDotnet8Image { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string NugetDotnet9Image { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string PipPython27Image { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string PipPython311Image { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string PipPython312Image { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string PipPython313Image { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string SwiftPmImage { get; }
}
