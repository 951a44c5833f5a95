/*
 * Builds an Autofac container from InfrastructureRegistrar, a file logger and a stub feature-flag
 * evaluator, then checks the infrastructure services one by one. The services covered are
 * scan-argument sanitization, project-context diagnostics scopes, JSON result files, URL
 * reachability, the execution-time fallback and custom feature flags. Several tests first store
 * scan arguments on IScanArgumentsProvider through SetScanArguments before resolving a service.
 * Each test instance gets its own temporary folder, which holds the log and any written files and
 * is removed on Dispose.
 */
using System.Net;
using System.Net.Sockets;
using Autofac;
using Peldera.FeatureFlags;
using Peldera.FeatureFlags.Context;
using Peldera.Logging.Logger;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.Extensions;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.Json;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Xunit;

namespace ScaResolver.Tests.Infrastructure;

public sealed class InfrastructureRegistrarTests : IDisposable
{
    /// <summary>
    /// Created per test instance; the logger writes into it and the JSON test writes its result
    /// file there.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("infrastructure-tests-").FullName;
    private readonly IContainer _container;

    public InfrastructureRegistrarTests()
    {
        var logger = new ExtendedLoggerFactory(new CustomLoggerConfiguration
        {
            LogFileLocation = _dir, EnableStdout = false, LogEventLevel = "Debug", EnableMetrics = false
        }).Create(typeof(InfrastructureRegistrarTests));
        var builder = new ContainerBuilder();
        builder.RegisterModule<InfrastructureRegistrar>();
        // Registered under every interface the logger implements, so a service asking for any of
        // them gets this one.
        builder.Register(_ => logger).AsImplementedInterfaces();
        // The stub evaluator below decides every flag, so flag results depend only on the tenant
        // id.
        builder.RegisterInstance(new FlagsEvaluator()).As<IContextFeatureFlagsEvaluator>();
        _container = builder.Build();
    }

    public void Dispose()
    {
        _container.Dispose();
        // Removes the folder recursively, together with the log and any result files in it.
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Stores the arguments on the provider and returns what the provider now hands out, which
    /// shows any sanitization applied.
    /// </summary>
    private IScanArguments SetScanArguments(ScanArguments scanArguments)
    {
        var provider = _container.Resolve<IScanArgumentsProvider>();
        provider.SetScanArguments(scanArguments);
        return provider.GetScanArguments();
    }

    [Fact]
    public void Scan_arguments_drop_additional_arguments_that_fail_sanitization()
    {
        // With ParameterSanitization on, the npm arguments are kept, and the Maven string with a
        // semicolon-separated command is removed.
        var sanitized = SetScanArguments(new ScanArguments
        {
            ParameterSanitization = true,
            AdditionalScanArguments = new Dictionary<DependencyType, string>
            {
                [DependencyType.Npm] = "--registry=https://registry.example/ --legacy-peer-deps",
                [DependencyType.Maven] = "-DskipTests; rm -rf /"
            }
        });
        Assert.Equal([DependencyType.NPM], sanitized.AdditionalScanArguments.Keys);

        // Without sanitization the same Maven string survives.
        var unsanitized = SetScanArguments(new ScanArguments
        {
            AdditionalScanArguments = new Dictionary<DependencyType, string> { [DependencyType.Maven] = "-DskipTests; rm -rf /" }
        });
        Assert.Equal([DependencyType.MAVEN], unsanitized.AdditionalScanArguments.Keys);
    }

    [Fact]
    public void Project_context_gives_its_temp_path_and_diagnostics_scopes()
    {
        var provider = _container.Resolve<IProjectContextProvider>();
        var tempPath = Path.Combine(_dir, "tmp");
        provider.SetProjectContext(new ProjectContext(_dir, tempPath, new ScanArguments(), new PrivateDependencyInfo()));
        var context = provider.GetProjectContext();

        Assert.Equal(tempPath, context.TemporaryFilesPath);
        var root = context.GetRootDiagnosticsScope();
        Assert.Same(root, context.GetCurrentDiagnosticsScope());
        // While the nested scope is alive it is the current one, and disposing it makes the root
        // current again.
        using (var nested = context.CreateNewNestedScope("Npm"))
        {
            Assert.Equal("Npm", context.GetCurrentDiagnosticsScope().ScopeName);
            nested.AddDiagnosticStringValue("files", 3);
        }
        Assert.Same(root, context.GetCurrentDiagnosticsScope());
        // A value from a nested scope reaches the root under the scope name and a dot, and the
        // number 3 is stored as the text "3".
        Assert.Equal("3", root.GetCollectedMetadata()["Npm.files"]);
        provider.ResetProjectContext();
    }

    [Fact]
    public async Task Custom_converter_writes_and_reads_back_a_result_file()
    {
        var converter = _container.Resolve<ICustomConverter>();
        var path = Path.Combine(_dir, "result.json");
        var metadata = new ScanMetadata { ScanPath = _dir, ScanArguments = new ScanArguments { TenantId = "t1", InternalExecutionId = "abcd" } };

        // Round trip through a file on disk; InternalExecutionId is set on the arguments but must
        // not appear in the written JSON.
        await converter.SerializeToJsonFile(metadata, path);
        var read = await converter.DeserializeFromJsonFile<ScanMetadata>(path);

        Assert.Equal(_dir, read!.ScanPath);
        Assert.Equal("t1", read.ScanArguments!.TenantId);
        Assert.DoesNotContain("InternalExecutionId", await File.ReadAllTextAsync(path));
    }

    [Fact]
    public async Task Url_is_unreachable_for_a_closed_port_and_reachable_for_a_listener()
    {
        SetScanArguments(new ScanArguments());
        var restClient = _container.Resolve<IRestClient>();
        // FreePort only found a free port, so nothing listens on it yet and the first check
        // expects unreachable.
        var port = FreePort();
        Assert.True(await restClient.UrlIsUnreachable($"http://127.0.0.1:{port}/"));

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Answers exactly one request with status 200 and closes; the test awaits this task after
        // the second check so that the request is served.
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = 200;
            context.Response.Close();
        });
        Assert.False(await restClient.UrlIsUnreachable($"http://127.0.0.1:{port}/"));
        await serve;
    }

    [Fact]
    public async Task Execution_time_collector_falls_back_until_a_flow_succeeds()
    {
        SetScanArguments(new ScanArguments());
        var collector = _container.Resolve<IExecutionTimeCollector>();
        var calls = new List<int>();

        // Flows are tried in order until one returns: the first throws, the second returns 2, and
        // the third is never called.
        var result = await collector.CollectExecutionTimeForPackageManagerUntil<int>(
            [() => { calls.Add(1); throw new InvalidOperationException("normal flow"); }, () => { calls.Add(2); return Task.FromResult(2); }, () => { calls.Add(3); return Task.FromResult(3); }],
            "DependencyResolver", new Dictionary<string, string>());
        Assert.Equal(2, result);
        Assert.Equal([1, 2], calls);

        // When every flow throws, the last flow's exception is the one that comes out.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => collector.CollectExecutionTimeForPackageManagerUntil<int>(
            [() => throw new ArgumentException("first"), () => throw new InvalidOperationException("last")],
            "DependencyResolver", new Dictionary<string, string>()));
        Assert.Equal("last", error.Message);
    }

    [Fact]
    public void Custom_feature_flags_are_on_for_on_or_true()
    {
        // FlagsEvaluator answers "true" for this tenant and "off" for any other, so the same flag
        // flips with the tenant alone.
        SetScanArguments(new ScanArguments { TenantId = "on-tenant" });
        Assert.True(_container.Resolve<ICustomFeatureFlagsEvaluator>().IsRubyGemsEnabled());
        SetScanArguments(new ScanArguments { TenantId = "other" });
        Assert.False(_container.Resolve<ICustomFeatureFlagsEvaluator>().IsRubyGemsEnabled());
    }

    [Fact]
    public void Private_dependency_type_must_name_a_package_manager()
    {
        // Null and empty are accepted, "npm" names a known package manager, and "cobol" does not.
        PrivateDependencyType.Validate(null);
        PrivateDependencyType.Validate("");
        PrivateDependencyType.Validate("npm");
        Assert.Throws<ArgumentException>(() => PrivateDependencyType.Validate("cobol"));
    }

    /// <summary>
    /// Binding to port 0 lets the system pick a free port; the listener is stopped so the test's
    /// HttpListener can bind that port later.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Answers "true" for every flag of the tenant "on-tenant".</summary>
    private sealed class FlagsEvaluator : IContextFeatureFlagsEvaluator
    {
        public string EvaluateFlag(string featureFlagKey, FeatureFlagsEvaluationContext context) =>
            context.TenantId == "on-tenant" ? "true" : "off";
    }
}
