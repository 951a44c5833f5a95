/*
 * Tests for the CocoaPods resolver on Podfile manifests: with a Podfile.lock, with none, and with
 * a lock entry that lacks its version. Pods are expected under names of the form pod:subspec,
 * where a pod without a subspec repeats its own name, as in Alamofire:Alamofire, and
 * Firebase/Analytics becomes Firebase:Analytics.
 */
using Peldera.SourceResolver.CocoaPods;
using Peldera.SourceResolver.PackageManagersDomain;
using ScaResolver.Tests.Resolvers;
using Xunit;

namespace ScaResolver.Tests.AppleRubyResolvers;

public sealed class CocoaPodsResolverTests : IDisposable
{
    private readonly ResolverScan _scan = new(new CocoaPodsRegistrarModule());

    public CocoaPodsResolverTests()
    {
        // the commands and the fixture's tools keep their files in the scan folder; stubs/pod stands in for CocoaPods
        _scan.Arguments.EnvironmentVariables["HOME"] = Directory.CreateDirectory(Path.Combine(_scan.Root, "home")).FullName;
        _scan.UsePath(ResolverScan.RepositoryPath("stubs/pod"));
    }

    [Fact]
    public async Task PodfileLockResolvesPodsWithTheirDependencies()
    {
        _scan.Write("Podfile", "target 'App' do\n  pod 'Alamofire', '~> 5.4'\n  pod 'Firebase/Analytics'\nend\n");
        _scan.Write("Podfile.lock", """
            PODS:
              - Alamofire (5.4.0)
              - Firebase/Analytics (10.1.0):
                - FirebaseCore (~> 10.0)
              - FirebaseCore (10.2.0)

            DEPENDENCIES:
              - Alamofire (~> 5.4)
              - Firebase/Analytics

            SPEC REPOS:
              trunk:
                - Alamofire
                - Firebase
                - FirebaseCore

            COCOAPODS: 1.15.2
            """);

        // Both files are passed; the lock comes back as its own Skipped result, and the pods
        // appear under the Podfile.
        var results = await _scan.Resolve("Podfile", "Podfile.lock");

        Assert.Equal(DependencyResolverStatus.Skipped, Assert.Single(results, r => r.PackageManagerFile == "Podfile.lock").DependencyResolverStatus);
        var result = Assert.Single(results, r => r.PackageManagerFile == "Podfile");
        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        var byName = result.Dependencies.ToDictionary(d => d.Id.Name);
        Assert.Equal(["Alamofire:Alamofire", "Firebase:Analytics", "FirebaseCore:FirebaseCore"], byName.Keys.Order());
        Assert.Equal(("5.4.0", true), (byName["Alamofire:Alamofire"].Id.Version, byName["Alamofire:Alamofire"].IsDirect));
        // FirebaseCore takes 10.2.0 from its PODS entry, not the ~> 10.0 requirement, and is not
        // direct because DEPENDENCIES lists only Alamofire and Firebase/Analytics.
        Assert.Equal(("10.2.0", false), (byName["FirebaseCore:FirebaseCore"].Id.Version, byName["FirebaseCore:FirebaseCore"].IsDirect));
        Assert.Equal("FirebaseCore:FirebaseCore", Assert.Single(byName["Firebase:Analytics"].Children).Name);
    }

    [Fact]
    public async Task PodfileAloneResolvesThroughPodInstall()
    {
        _scan.Write("ios/Podfile", "platform :ios, '12.0'\ntarget 'App' do\n  pod 'Alamofire', '5.4.0'\nend\n");

        // Only the Podfile in the ios subfolder exists and is resolved, so there is one result.
        var result = Assert.Single(await _scan.Resolve("ios/Podfile"));

        Assert.Equal(DependencyResolverStatus.Success, result.DependencyResolverStatus);
        var pod = Assert.Single(result.Dependencies);
        Assert.Equal(("Alamofire:Alamofire", "5.4.0", true), (pod.Id.Name, pod.Id.Version, pod.IsDirect));
        // With no lock given, the install step must leave ios/Podfile.lock beside the Podfile,
        // inside the project.
        Assert.True(File.Exists(Path.Combine(_scan.Project, "ios", "Podfile.lock")));
    }

    [Fact]
    public async Task PodfileLockEntryWithoutVersionIsARuntimeError()
    {
        _scan.Write("Podfile", "pod 'Alamofire'\n");
        // The PODS entry for Alamofire has no version in parentheses, and that is what makes the
        // result a RuntimeError.
        _scan.Write("Podfile.lock", "PODS:\n  - Alamofire\n\nDEPENDENCIES:\n  - Alamofire\n\nSPEC REPOS:\n");

        var result = Assert.Single(await _scan.Resolve("Podfile"));

        Assert.Equal(DependencyResolverStatus.RuntimeError, result.DependencyResolverStatus);
        Assert.Empty(result.Dependencies);
    }

    public void Dispose() => _scan.Dispose();
}
