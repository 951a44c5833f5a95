/*
 * Holds the merged settings for one run. The Handle* flag extensions fill its properties from
 * command line flags and the configuration file, and it also serves as IScaResolverConfiguration,
 * IMultiSourceConfiguration and IScaAppClientConfiguration. Its properties carry no defaults or
 * validation of their own. Two helpers add package manager parameters and parse proxy strings.
 */
using System;
using System.Collections.Generic;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure;
using ScaResolver.Verbs;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using ScaAppClient;
using ScaAppClient.ServiceClients.ReportExporter.Enums;
using ScaResolver.Utils;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Serilog.Events;

namespace ScaResolver.Configuration;

public class ScaResolverConfiguration : IScaResolverConfiguration, IMultiSourceConfiguration, IScaAppClientConfiguration
{
    /// <summary>
    /// Mode is init-only, so it can be set only in an object initializer; every other property
    /// stays writable.
    /// </summary>
    public ExecutionMode Mode { get; init; }

    public string ScanPath { get; set; }

    public bool Quiet { get; set; }

    public string Password { get; set; }

    public string SsoProviderName { get; set; }

    /// <summary>
    /// ExtractArchives and ExtractDepth are filled only from flags, by
    /// HandleScanConfigurationFlags.
    /// </summary>
    public ICollection<string> ExtractArchives { get; set; }

    public int ExtractDepth { get; set; }

    public bool NoUploadManifest { get; set; }

    /// <summary>
    /// Not initialized here. AdditionalPackageManagerParameters calls Add on it, so a dictionary
    /// must be assigned before that method is used.
    /// </summary>
    public IDictionary<DependencyType, string> AdditionalScanArguments { get; set; }

    public ICollection<string> GradleDevDependenciesScopes { get; set; }

    public ICollection<string> GradlePluginDependenciesScopes { get; set; }

    public ICollection<string> GradleIncludeScopes { get; set; }

    public ICollection<string> GradleExcludedScopes { get; set; }

    public ICollection<string> GradleModulesToIgnore { get; set; }

    public ICollection<string> GradleModulesToInclude { get; set; }

    public string ReportPath { get; set; }

    public ICollection<ReportType> ReportType { get; set; }

    public ICollection<ReportContent> ReportContent { get; set; }

    public ICollection<ReportExtension> ReportExtension { get; set; }

    /// <summary>
    /// Exposed as read-only collections but still settable; HandleScaConfiguration assigns
    /// List&lt;string&gt; instances to these three.
    /// </summary>
    public IReadOnlyCollection<string> ProjectTeams { get; set; }

    public IReadOnlyCollection<string> ProjectTags { get; set; }

    public IReadOnlyCollection<string> ScanTags { get; set; }

    public string ResolverResultPath { get; set; }

    public string SastResultPath { get; set; }

    public string ProjectName { get; set; }

    public string Account { get; set; }

    public string Username { get; set; }

    public string ExcludePatterns { get; set; }

    public bool OverrideDefaultExcludes { get; set; }

    public string LogsDirectory { get; set; }

    public LogEventLevel LogLevel { get; set; }

    public SeverityThreshold SeverityThreshold { get; set; }

    public int ScanReportWaitForFinishDelayInSeconds { get; set; }

    public int ScanReportMaxRetries { get; set; }

    public string ServerUrl { get; set; }

    public string SaveEvidencePath { get; set; }

    public bool DisableEvidenceCloudAnalysis { get; set; }

    public string AuthenticationServerUrl { get; set; }

    public string ScaAppUrl { get; set; }

    public PythonVersion? PythonVersion { get; set; }

    public bool IgnoreDevDependencies { get; set; }

    public string ManifestsPath { get; set; }

    public string SastUserName { get; set; }

    public string SastPassword { get; set; }

    public string SastProjectId { get; set; }

    public string SastProjectName { get; set; }

    public string SastServer { get; set; }

    public string NugetCliPath { get; set; }

    public string NetRcPath { get; set; }

    public string IvyReportTarget { get; set; }

    public string IvyReportFilesDir { get; set; }

    public string PipDepTreeVersion { get; set; }

    public int OldResultsThresholdMinutes { get; set; }

    public int EngineResultsSendTimeOutMinutes { get; set; }

    public int EngineResultsReceiveTimeOutMinutes { get; set; }

    public bool BypassExitCode { get; set; }

    /// <summary>
    /// ProxiesParameters assigns this only when it receives at least one proxy string.
    /// </summary>
    public IDictionary<ProxyType, Proxy> Proxies { get; set; }

    public bool EnableContainerScan { get; set; }

    public ICollection<string> ContainersImages { get; set; }

    public string ContainersImagesCacheDirectory { get; set; }

    public string PrivateDependencyType { get; set; }

    public string PrivateDependencyName { get; set; }

    public string PrivateDependencyVersion { get; set; }

    public bool ShouldUseNewTreeStructure { get; set; }

    public bool BreakOnManifestFailure { get; set; }

    public string Errors { get; set; }

    public string ContainersResultPath { get; set; }

    public bool IgnoreTestDependencies { get; set; }

    public string GraphvizVersion { get; set; }

    public IDictionary<string, ICollection<string>> AdditionalManifestPatterns { get; set; }

    public bool DisableParameterSanitization { get; set; }

    /// <summary>
    /// Records one parameter string for a package manager and ignores null or empty strings. For a
    /// standard Dictionary, a second non-empty call for the same package manager makes Add throw an
    /// ArgumentException, because the key already exists.
    /// </summary>
    public void AdditionalPackageManagerParameters(string parameters, DependencyType packageManager)
    {
        if (string.IsNullOrEmpty(parameters))
        {
            return;
        }

        AdditionalScanArguments.Add(packageManager, parameters);
    }

    /// <summary>
    /// Parses proxy strings through ProxyArgumentsParser; a null or empty collection leaves Proxies
    /// unchanged.
    /// </summary>
    public void ProxiesParameters(ICollection<string> proxies)
    {
        if (proxies.IsNullOrEmpty())
        {
            return;
        }

        try
        {
            Proxies = ProxyArgumentsParser.ParseProxies(proxies);
        }
        catch (Exception ex)
        {
            // Any parser failure is rethrown as an ArgumentException naming the proxies parameter,
            // with the parser's message in the text and its exception kept as the inner exception.
            throw new ArgumentException($"Failed to parse proxy: {ex.Message}", nameof(proxies), ex);
        }
    }
}
