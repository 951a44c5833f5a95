/*
 * Runs the SCA app client end to end against an in-process ScaCloudServer on a loopback port that
 * the OS picks, with a temporary folder for the advisory file, the logs and any downloaded
 * reports. InitializeAsync writes two advisories and starts the server with a full user, a
 * read-only user, a break-build threshold of High and one SSO provider. Each test then builds its
 * own Autofac container through CreateContainer, signs in, and drives projects, scans, reports and
 * policy checks over HTTP. CreateContainer needs _url, which InitializeAsync sets after
 * StartAsync, so it can only run once initialization is done.
 */
using System.IO.Abstractions;
using Autofac;
using ImageResolver.Domain;
using Microsoft.AspNetCore.Builder;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Logger;
using Peldera.MicroserviceCommunication.Mvc.Autofac;
using Proxy = Peldera.SourceResolver.Infrastructure.HttpRequests.Proxy;
using ProxyType = Peldera.SourceResolver.Infrastructure.HttpRequests.ProxyType;
using Peldera.SourceResolver.Infrastructure.Json;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.ScaResolver.ManifestFiles;
using ScaAppClient;
using ScaAppClient.Exceptions;
using ScaAppClient.ServiceClients.AccessControl;
using ScaAppClient.ServiceClients.ReportExporter;
using ScaAppClient.ServiceClients.ReportExporter.Enums;
using ScaCloud;
using Xunit;

namespace ScaResolver.Tests.Cloud;

/// <summary>ScaAppClient joined as the program joins it, against the stand-in cloud (stubs/ScaCloud) on a free loopback port.</summary>
public sealed class ScaAppClientTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and its own
    /// server.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cloud-tests-").FullName;
    private WebApplication _cloud;
    private string _url;

    public async Task InitializeAsync()
    {
        var advisories = Path.Combine(_dir, "advisories.json");
        // ADV-1 matches lodash 4.17.15 from TwoDependencies at severity High, and ADV-2 matches
        // the openssl 1.1.1k package of OpenSslImage at severity Critical; the counts asserted in
        // the first test come from these two entries.
        await File.WriteAllTextAsync(advisories, """
            { "advisories": [
                { "id": "ADV-1", "package": "lodash", "version": "4.17.15", "severity": "High", "license": "MIT" },
                { "id": "ADV-2", "package": "openssl", "version": "1.1.1k", "severity": "Critical" } ] }
            """);
        // Port 0 lets the OS choose a free port. alice may write while bob is given as a read-only
        // user, both in account demo, and CorpSaml is the only SSO provider the server accepts.
        // The High threshold is what makes the lodash finding break the build.
        _cloud = ScaCloudServer.Create(ScaCloudOptions.Parse(new[]
        {
            "--port", "0", "--advisories", advisories, "--user", "demo:alice:secret", "--read-only-user", "demo:bob:secret",
            "--break-build-severity", "High", "--sso-provider", "CorpSaml"
        }));
        await _cloud.StartAsync();
        // With port 0 the real address is only known once the server has started, so it is read
        // from Urls here and not built by hand.
        _url = _cloud.Urls.First();
    }

    public async Task DisposeAsync()
    {
        // The server is stopped first, and only then is its advisory folder deleted, together with
        // everything in it.
        await _cloud.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task AnalyzeRiskUploadsTheResultAndReportsItsFindings()
    {
        // Each test uses a fresh container that is disposed at the end, so client state from one
        // test never reaches another.
        using var container = CreateContainer();
        var client = container.Resolve<IScaAppClient>();
        // The client keeps this session for the calls that follow, and the project call below
        // depends on it.
        await client.AuthenticateAsync(new AccessControlCredentials("alice", "secret", "demo"));
        var projectId = await client.GetOrCreateProjectAsync("web");

        // OpenSslImage adds the container package that produces the Critical count asserted below;
        // the manifest is a package.json that holds only "{}".
        var result = await client.AnalyzeRiskAsync(TwoDependencies(), string.Empty, OpenSslImage(), projectId, "1.0.0",
            new[] { ManifestFile.Create("package.json", new MemoryStream("{}"u8.ToArray())) }, new[] { "ci" });

        // Asking again for the same project name returns the id of the existing project rather
        // than creating a new one.
        Assert.Equal(projectId, await client.GetOrCreateProjectAsync("web"));
        Assert.NotEqual(Guid.Empty, result.ScanId);
        Assert.Equal(ScanStatusCode.Success, result.ScanStatusCode);
        // The report id equals the scan id, which is why the summary and policy calls below take
        // ScanId.
        Assert.Equal(result.ScanId, result.RiskReportId);
        var summary = await client.GetRiskReportSummaryAsync(result.ScanId);
        // Worked counts: two packages, lodash and left-pad; one direct, lodash being the only
        // dependency built with true as its third argument; one vulnerable, lodash through ADV-1;
        // and one High finding.
        Assert.Equal((2, 1, 1, 1), (summary.RiskSummary.TotalPackages, summary.RiskSummary.DirectPackages,
            summary.RiskSummary.VulnerablePackages, summary.RiskSummary.HighVulnerabilityCount));
        // The Critical count comes from the container side, where openssl 1.1.1k matches ADV-2.
        Assert.Equal(1, summary.ContainersRiskSummary.CriticalVulnerabilityCount);
        var policy = Assert.Single(await client.GetPolicyEvaluationAsync(result.ScanId));
        // The High lodash finding meets the --break-build-severity High threshold, so the single
        // policy and its single rule are violated and the policy asks to break the build.
        Assert.True(policy.IsViolated && policy.Actions.BreakBuild);
        Assert.True(Assert.Single(policy.Rules).IsViolated);
    }

    [Fact]
    public async Task WrongPasswordFailsAuthentication()
    {
        using var container = CreateContainer();
        // The user exists but the password does not match, and the client raises
        // AuthenticationFailedException rather than a general HTTP error.
        await Assert.ThrowsAsync<AuthenticationFailedException>(() =>
            container.Resolve<IScaAppClient>().AuthenticateAsync(new AccessControlCredentials("alice", "wrong", "demo")));
    }

    [Fact]
    public async Task ForbiddenCallThrowsForbiddenException()
    {
        using var container = CreateContainer();
        var client = container.Resolve<IScaAppClient>();
        await client.AuthenticateAsync(new AccessControlCredentials("bob", "secret", "demo"));

        // bob signs in without trouble, but the server refuses the project call for a read-only
        // user, and the client turns that refusal into ForbiddenException.
        await Assert.ThrowsAsync<ForbiddenException>(() => client.GetOrCreateProjectAsync("web"));
    }

    [Fact]
    public async Task SamlSignInTakesTheTokenTheBrowserPostsBack()
    {
        // The stand-in browser (stubs/xdg-open) signs in at the cloud and posts the final location to SamlAuth's listener.
        var path = Environment.GetEnvironmentVariable("PATH");
        // Walks up from the test output folder to the folder that holds ScaResolver.sln, so the
        // stubs folder can be found from there.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "ScaResolver.sln"))) root = root.Parent!;
        // The stubs/xdg-open directory goes in front of the existing PATH, so the browser launch
        // finds the xdg-open there first; ':' is the Unix separator.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root.FullName, "stubs", "xdg-open") + ":" + path);
        try
        {
            using var container = CreateContainer();
            var client = container.Resolve<IScaAppClient>();
            // The two-argument credentials carry a provider name and an account instead of a user
            // and password, which selects SAML sign-in through CorpSaml.
            await client.AuthenticateAsync(new AccessControlCredentials("CorpSaml", "demo"));

            Assert.NotEqual(Guid.Empty, await client.GetOrCreateProjectAsync("web"));
            // OtherSaml is not the provider the server was started with, so this second sign-in
            // fails.
            await Assert.ThrowsAsync<AuthenticationFailedException>(() =>
                client.AuthenticateAsync(new AccessControlCredentials("OtherSaml", "demo")));
        }
        finally
        {
            // PATH belongs to the whole process, so it is put back in finally even when an
            // assertion throws.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public async Task ReportExportWritesTheJsonReport()
    {
        using var container = CreateContainer();
        var client = container.Resolve<IScaAppClient>();
        await client.AuthenticateAsync(new AccessControlCredentials("alice", "secret", "demo"));
        var projectId = await client.GetOrCreateProjectAsync("web");
        // No container resolution is passed, because the report only needs the lodash package and
        // ADV-1.
        var scan = await client.AnalyzeRiskAsync(TwoDependencies(), string.Empty, null, projectId, "1.0.0",
            Array.Empty<ManifestFile>(), Array.Empty<string>());
        var reports = Path.Combine(_dir, "reports");

        // Asks for a single risk report, in JSON only and with all content, to be written into the
        // reports folder under _dir.
        await container.Resolve<IRiskReportExporter>().DownloadReports(scan.ScanId, "web", reports,
            new[] { ReportType.Risk }, new[] { ReportExtension.Json }, new[] { ReportContent.All });

        // The exporter names the file after the scan, as SCA_RiskReport_ followed by the scan's
        // Guid and .json.
        var report = await File.ReadAllTextAsync(Path.Combine(reports, $"SCA_RiskReport_{scan.ScanId}.json"));
        Assert.Contains("\"lodash\"", report);
        Assert.Contains("ADV-1", report);
    }

    /// <summary>
    /// Wires the client as the program does: ScaAppClientRegistrar with its service clients, the
    /// client itself, microservice communication, the proxy service, the JSON converter, the file
    /// system and a plain HttpClient. The logger writes Debug events to files under _dir, with
    /// stdout and metrics turned off.
    /// </summary>
    private IContainer CreateContainer()
    {
        var logger = new ExtendedLoggerFactory(new CustomLoggerConfiguration
        {
            LogFileLocation = _dir, EnableStdout = false, LogEventLevel = "Debug", EnableMetrics = false
        }).Create(typeof(ScaAppClientTests));
        // All three server URLs point at the one local server, and _url must already be set by
        // InitializeAsync.
        var configuration = new CloudConfiguration(_url);
        var builder = new ContainerBuilder();
        builder.RegisterModule(new ScaAppClientRegistrar(configuration));
        builder.RegisterType<ScaAppClient.ScaAppClient>().As<IScaAppClient>();
        builder.RegisterMicroserviceCommunication(true);
        builder.Register(_ => new ClientProxyService(configuration, logger)).As<IClientProxyService>();
        builder.RegisterType<CustomConverter>().As<ICustomConverter>();
        builder.RegisterType<FileSystem>().As<IFileSystem>();
        builder.Register(_ => logger).As<IExtendedLogger>();
        // Autofac's default lifetime is one instance per dependency, so each resolution creates a
        // new HttpClient.
        builder.Register(_ => new HttpClient()).As<HttpClient>();
        return builder.Build();
    }

    /// <summary>
    /// Two npm packages from one package.json: lodash 4.17.15, which ADV-1 matches, and left-pad
    /// 1.3.0, which no advisory matches.
    /// </summary>
    private static SourceResolverResult TwoDependencies() => new()
    {
        DependencyResolutionResults = new[]
        {
            new DependencyResolutionResult(new[]
            {
                new ResolvedDependencyV1("lodash", "4.17.15", true, false, ResolvingModuleType.Npm, false, false),
                new ResolvedDependencyV1("left-pad", "1.3.0", false, false, ResolvingModuleType.Npm, false, false)
            })
            {
                PackageManagerFile = "package.json",
                ResolvingModuleType = ResolvingModuleType.Npm,
                DependencyResolverStatus = DependencyResolverStatus.Success
            }
        }
    };

    /// <summary>
    /// A single deb package, openssl 1.1.1k, which ADV-2 matches; the collection initializer adds
    /// it to the existing ContainerPackages collection instead of replacing that collection.
    /// </summary>
    private static ContainerResolution OpenSslImage() => new()
    {
        ContainerPackages = { new ContainerPackage { ImageId = "sha256:1", Type = "deb", Name = "openssl", Version = "1.1.1k" } }
    };

    /// <summary>
    /// Client settings for the tests, with every server URL set to the local server and the account
    /// set to demo.
    /// </summary>
    private sealed class CloudConfiguration(string url) : IScaAppClientConfiguration
    {
        /// <summary>
        /// A zero wait and a limit of ten retries keep the scan report settings small in tests.
        /// </summary>
        public int ScanReportWaitForFinishDelayInSeconds => 0;
        public int ScanReportMaxRetries => 10;
        public string Account => "demo";
        public string ServerUrl => url;
        public string ScaAppUrl => url;
        public string AuthenticationServerUrl => url;
        public IReadOnlyCollection<string> ProjectTeams { get; set; } = Array.Empty<string>();
        public IReadOnlyCollection<string> ProjectTags { get; set; } = Array.Empty<string>();
        public int OldResultsThresholdMinutes => 0;
        public IDictionary<ProxyType, Proxy> Proxies => null;
        public int EngineResultsSendTimeOutMinutes => 0;
        public int EngineResultsReceiveTimeOutMinutes => 0;
    }
}
