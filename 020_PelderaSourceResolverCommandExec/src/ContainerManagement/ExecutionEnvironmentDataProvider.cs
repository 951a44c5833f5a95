/*
 * Maps each execution environment to the container image it runs in and the CA certificate mounted
 * for it. For an image, a non-empty per-package-manager override from
 * IPackageManagerImagesConfiguration wins; otherwise the environment's own default image is built
 * from the SourceResolverEcr setting. Environments not listed get an empty image, which
 * ContainerCommandExecutor treats as a signal to run locally. Certificates come from
 * IContainerConfig: the OpenSSL bundle for the npm and NuGet environments, the Java store for
 * Maven, and an empty certificate otherwise.
 */
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Bower;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.CocoaPods;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Composer;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Cpan;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.GoModules;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Gradle;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Ivy;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Maven;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Npm;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Nuget;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Poetry;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Python;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.RubyGems;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Sbt;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.SwiftPm;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Yarn;

namespace Peldera.SourceResolver.CommandExecution.Container.ContainerManagement;

public sealed class ExecutionEnvironmentDataProvider : IExecutionEnvironmentDataProvider
{
    private IPackageManagerImagesConfiguration _packageManagerImagesConfiguration;
    private IContainerConfig _containersConfig;

    public ExecutionEnvironmentDataProvider(
        IPackageManagerImagesConfiguration packageManagerImagesConfiguration,
        IContainerConfig containersConfig)
    {
        _packageManagerImagesConfiguration = packageManagerImagesConfiguration;
        _containersConfig = containersConfig;
    }

    public string GetPackageManagerImage(ExecutionEnvironment executionEnvironment)
    {
        // The arms are type patterns on the environment object. Npm7, Npm6 and Lerna share the
        // NpmImage override, but each still falls back to its own default image, because the
        // environment instance itself is passed to GetImage. Versioned variants such as GradleJdk8
        // through GradleJdk21, PipPython27 through PipPython313, and the two NuGet runtimes each
        // have a separate override setting.
        var image = executionEnvironment switch
        {
            Npm7 or Npm6 or Lerna =>
                GetImage(executionEnvironment, _packageManagerImagesConfiguration.NpmImage),
            Composer =>
                GetImage(executionEnvironment, _packageManagerImagesConfiguration.ComposerImage),
            Bower =>
                GetImage(executionEnvironment, _packageManagerImagesConfiguration.BowerImage),
            Maven =>
                GetImage(executionEnvironment, _packageManagerImagesConfiguration.MavenImage),
            CocoaPods =>
                GetImage(executionEnvironment, _packageManagerImagesConfiguration.CocoaPodsImage),
            Cpan =>
                GetImage(executionEnvironment, _packageManagerImagesConfiguration.CpanImage),
            GoModules =>
                GetImage(executionEnvironment, _packageManagerImagesConfiguration.GoModulesImage),
            Ivy =>
                GetImage(executionEnvironment, _packageManagerImagesConfiguration.IvyImage),
            NugetDotnet8 =>
                GetImage(executionEnvironment, _packageManagerImagesConfiguration.NugetDotnet8Image),
            NugetDotnet9 =>
                GetImage(executionEnvironment, _packageManagerImagesConfiguration.NugetDotnet9Image),
            GradleJdk8 =>
                GetImage(executionEnvironment, _packageManagerImagesConfiguration.GradleJdk8Image),
            GradleJdk11 =>
                GetImage(executionEnvironment, _packageManagerImagesConfiguration.GradleJdk11Image),
            GradleJdk17 =>
                GetImage(executionEnvironment, _packageManagerImagesConfiguration.GradleJdk17Image),
            GradleJdk21 =>
                GetImage(executionEnvironment, _packageManagerImagesConfiguration.GradleJdk21Image),
            PoetryPython311 =>
                GetImage(executionEnvironment, _packageManagerImagesConfiguration.PoetryPython311Image),
            PoetryPython312 =>
                GetImage(executionEnvironment, _packageManagerImagesConfiguration.PoetryPython312Image),
            PoetryPython313 =>
                GetImage(executionEnvironment, _packageManagerImagesConfiguration.PoetryPython313Image),
            Sbt =>
                GetImage(executionEnvironment, _packageManagerImagesConfiguration.SbtImage),
            RubyGems =>
                GetImage(executionEnvironment, _packageManagerImagesConfiguration.RubyImage),
            Yarn =>
                GetImage(executionEnvironment, _packageManagerImagesConfiguration.YarnImage),
            PipPython27 =>
                GetImage(executionEnvironment, _packageManagerImagesConfiguration.PipPython27Image),
            PipPython311 =>
                GetImage(executionEnvironment, _packageManagerImagesConfiguration.PipPython311Image),
            PipPython312 =>
                GetImage(executionEnvironment, _packageManagerImagesConfiguration.PipPython312Image),
            PipPython313 =>
                GetImage(executionEnvironment, _packageManagerImagesConfiguration.PipPython313Image),
            SwiftPm =>
                GetImage(executionEnvironment, _packageManagerImagesConfiguration.SwiftPmImage),
           _ => string.Empty,
        };

        // Default and any environment without an arm reach the discard and return empty.
        return image;
    }

    public Certificate GetCaCertificate(ExecutionEnvironment executionEnvironment)
    {
        // The npm and NuGet environments get the OpenSSL mount path and cert name, Maven gets the
        // Java ones, and everything else, including Lerna and Yarn, gets Certificate.Empty.
        var caCertificate = executionEnvironment switch
        {
            Npm7 or Npm6 or NugetDotnet8 or NugetDotnet9 => new Certificate(_containersConfig.CertManagerOpensslMountPath, _containersConfig.CertManagerOpenSslCertName),
            Maven => new Certificate(_containersConfig.CertManagerJavaMountPath, _containersConfig.CertManagerJavaCertName),
            _ => Certificate.Empty,
        };
        return caCertificate;
    }

    private string GetImage(ExecutionEnvironment executionEnvironment, string customImage)
    {
        // A null or empty override falls back to the default. For example, MavenImage "" gives
        // Maven's default image for the configured registry value, while a set value is returned
        // unchanged.
        return string.IsNullOrEmpty(customImage) ? executionEnvironment.GetDefaultImage(_containersConfig.SourceResolverEcr) : customImage;
    }
}
