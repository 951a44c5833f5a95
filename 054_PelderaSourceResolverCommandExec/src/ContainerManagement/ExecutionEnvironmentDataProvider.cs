/*
 * Maps a package-manager execution environment to the container image it should run in and to the
 * CA certificate location for that image. An image from configuration wins; otherwise the
 * environment's own GetDefaultImage is called with the configured registry. An empty image string
 * is what makes ContainerCommandExecutor run a request locally instead of in a container.
 * Certificates are returned only for the npm, NuGet and Maven environments, and every other
 * environment gets Certificate.Empty.
 */
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Bower;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Cpan;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.CocoaPods;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Gradle;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.GoModules;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Ivy;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Maven;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Npm;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Nuget;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Composer;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Poetry;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Python;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.RubyGems;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Sbt;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.SwiftPm;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Yarn;

namespace Peldera.SourceResolver.CommandExecution.Container.ContainerManagement;

public interface IExecutionEnvironmentDataProvider
{
    /// <summary>
    /// Returns empty for any environment type not listed, including Default.
    /// </summary>
    string GetPackageManagerImage(ExecutionEnvironment executionEnvironment);
    Certificate GetCaCertificate(ExecutionEnvironment executionEnvironment);
}

public sealed class ExecutionEnvironmentDataProvider : IExecutionEnvironmentDataProvider
{
    private IPackageManagerImagesConfiguration _packageManagerImagesConfiguration;
    private IContainerConfig _containerConfig;

    public ExecutionEnvironmentDataProvider(
        IPackageManagerImagesConfiguration packageManagerImagesConfiguration,
        IContainerConfig containersConfig)
    {
        _packageManagerImagesConfiguration = packageManagerImagesConfiguration;
        _containerConfig = containersConfig;
    }

    public string GetPackageManagerImage(ExecutionEnvironment executionEnvironment)
    {
        // Switch arms are tested top to bottom, so a type that matches more than one pattern takes
        // the first matching arm.
        return executionEnvironment switch
        {
            Npm7 npm7 => GetImage(npm7, _packageManagerImagesConfiguration.NpmImage),
            Npm6 npm6 => GetImage(npm6, _packageManagerImagesConfiguration.NpmImage),
            Lerna lerna => GetImage(lerna, _packageManagerImagesConfiguration.NpmImage),
            Composer composer => GetImage(composer, _packageManagerImagesConfiguration.ComposerImage),
            Bower bower => GetImage(bower, _packageManagerImagesConfiguration.BowerImage),
            Maven maven => GetImage(maven, _packageManagerImagesConfiguration.MavenImage),
            CocoaPods cocoaPods => GetImage(cocoaPods, _packageManagerImagesConfiguration.CocoaPodsImage),
            Cpan cpan => GetImage(cpan, _packageManagerImagesConfiguration.CpanImage),
            GoModules goModules => GetImage(goModules, _packageManagerImagesConfiguration.GoModulesImage),
            Ivy ivy => GetImage(ivy, _packageManagerImagesConfiguration.IvyImage),
            NugetDotnet8 nugetDotnet8 => GetImage(nugetDotnet8, _packageManagerImagesConfiguration.NugetDotnet8Image),
            NugetDotnet9 nugetDotnet9 => GetImage(nugetDotnet9, _packageManagerImagesConfiguration.NugetDotnet9Image),
            GradleJdk8 jdk8 => GetImage(jdk8, _packageManagerImagesConfiguration.GradleJdk8Image),
            GradleJdk11 jdk11 => GetImage(jdk11, _packageManagerImagesConfiguration.GradleJdk11Image),
            GradleJdk17 jdk17 => GetImage(jdk17, _packageManagerImagesConfiguration.GradleJdk17Image),
            GradleJdk21 jdk21 => GetImage(jdk21, _packageManagerImagesConfiguration.GradleJdk21Image),
            PoetryPython311 poetry311 => GetImage(poetry311, _packageManagerImagesConfiguration.PoetryPython311Image),
            PoetryPython312 poetry312 => GetImage(poetry312, _packageManagerImagesConfiguration.PoetryPython312Image),
            PoetryPython313 poetry313 => GetImage(poetry313, _packageManagerImagesConfiguration.PoetryPython313Image),
            Sbt sbt => GetImage(sbt, _packageManagerImagesConfiguration.SbtImage),
            RubyGems gems => GetImage(gems, _packageManagerImagesConfiguration.RubyImage),
            Yarn yarn => GetImage(yarn, _packageManagerImagesConfiguration.YarnImage),
            PipPython27 pip27 => GetImage(pip27, _packageManagerImagesConfiguration.PipPython27Image),
            PipPython311 pip311 => GetImage(pip311, _packageManagerImagesConfiguration.PipPython311Image),
            PipPython312 pip312 => GetImage(pip312, _packageManagerImagesConfiguration.PipPython312Image),
            PipPython313 pip313 => GetImage(pip313, _packageManagerImagesConfiguration.PipPython313Image),
            SwiftPm swiftPm => GetImage(swiftPm, _packageManagerImagesConfiguration.SwiftPmImage),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Returns where the CA bundle is mounted and its file name for the image's trust store.
    /// </summary>
    public Certificate GetCaCertificate(ExecutionEnvironment executionEnvironment)
    {
        return executionEnvironment switch
        {
            Npm7 or Npm6 or NugetDotnet8 or NugetDotnet9
                => new Certificate(_containerConfig.CertManagerOpensslMountPath, _containerConfig.CertManagerOpenSslCertName),
            Maven => new Certificate(_containerConfig.CertManagerJavaMountPath, _containerConfig.CertManagerJavaCertName),
            _ => Certificate.Empty
        };
    }

    /// <summary>
    /// Example: MavenImage "" gives maven.GetDefaultImage(SourceResolverEcr); a non-empty value,
    /// even whitespace, is returned as is.
    /// </summary>
    private string GetImage(ExecutionEnvironment executionEnvironment, string customImage)
    {
        return string.IsNullOrEmpty(customImage)
            ? executionEnvironment.GetDefaultImage(_containerConfig.SourceResolverEcr)
            : customImage;
    }
}

public sealed record Certificate(string MountPath, string CertName)
{
    /// <summary>
    /// Builds a new instance on each access; because records compare by value, a result can still
    /// be checked against Empty with ==.
    /// </summary>
    public static Certificate Empty => new(string.Empty, string.Empty);
}
