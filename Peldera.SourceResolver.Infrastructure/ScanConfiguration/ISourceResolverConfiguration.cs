/*
 * Declares the resolver's settings for sandbox timing, archive extraction, scan-result posting,
 * fingerprinting and service endpoints. Every property carries ConfigurationOptions with
 * AllowDefault set, and all but ScanResultsApi also name a DefaultValue.
 */
using Peldera.Infra;

namespace Peldera.SourceResolver.Infrastructure.ScanConfiguration;

public interface ISourceResolverConfiguration
{
    /// <summary>
    /// Defaults to 600; unlike the two settings below, the name gives no unit.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true, DefaultValue = 600)]
    int SandboxMaximumWaitTime { get; }
    
    [ConfigurationOptions(AllowDefault = true, DefaultValue = 5)]
    int SandboxDelayTimeInSeconds { get; }
    
    [ConfigurationOptions(AllowDefault = true, DefaultValue = 60)]
    int SandboxShutdownDelayInSeconds { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = false)]
    bool DisablePackageManagersProxy { get; }
    
    /// <summary>
    /// A single string here, while IScanArguments.ExtractArchives is a collection of strings.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true, DefaultValue = "")]
    string ExtractArchives { get; }

    /// <summary>
    /// A plain int defaulting to 1, while the scan argument of the same name is a nullable int.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true, DefaultValue = 1)]
    int ExtractDepth { get; }

    /// <summary>
    /// The only double setting; defaults to 10.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true, DefaultValue = 10d)]
    double Heartbeat { get; }

    /// <summary>
    /// The one setting with no DefaultValue given.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true)]
    string ScanResultsApi { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = 10)]
    int ScanResultsClientTimeoutInSeconds { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = 3)]
    int ScanResultsClientNumberOfRetries { get; }

    /// <summary>
    /// Defaults to 300.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true, DefaultValue = 300)]
    int ScanResultsPostInChunks { get; }
    
    [ConfigurationOptions(AllowDefault = true, DefaultValue = true)]
    bool IsCloud { get; }

    /// <summary>
    /// Default of 7 days.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true, DefaultValue = 7)]
    int DeltaScanTtlInDays { get; }

    [ConfigurationOptions(AllowDefault = true, DefaultValue = false)]
    bool IsBrimeDor { get; }
    
    [ConfigurationOptions(AllowDefault = true, DefaultValue = true)]
    bool IsDependencyResolutionEnabled{ get; }
    
    /// <summary>
    /// Extensions are comma-separated and each starts with a dot. The entry .tar.gz spans two dots,
    /// so a check against only the last extension of a file name would not match it.
    /// </summary>
    [ConfigurationOptions(AllowDefault = true, 
        DefaultValue = ".dll,.pdb,.exe,.sys,.jar,.jad,.js,.ts,.cjs,.mjs,.tsx,.vue,.es,.es6,.pl,.pm,.php,.tar.gz,.whl,.egg,.nuspec,.nupkg,"
                       + ".c,.h,.cpp,.hpp,.cc,.cxx,.a,.lib,.so")]
    string FingerprintExtensions{ get; }

    #region URIs

    /// <summary>
    /// Endpoint settings are plain strings rather than Uri values, unlike ProjectDownloadUrl in the
    /// scan arguments, so nothing here parses them.
    /// </summary>
    [ConfigurationOptions(
        AllowDefault = true,
        DefaultValue = "https://invalid/brimedor-domain")]
    string BrimeDorDomain { get; }
    
    [ConfigurationOptions(
        AllowDefault = true,
        DefaultValue = "https://invalid/cloud-connections-grpc")]
    string CloudConnectionsGrpc { get; }
    
    [ConfigurationOptions(
        AllowDefault = true,
        DefaultValue = "https://invalid/link-resolver-grpc")]
    string LinkResolverGrpc { get; }

    [ConfigurationOptions(
        AllowDefault = true,
        DefaultValue = "https://invalid/repostore-grpc")]
    string RepostoreGrpc { get; }
    
    [ConfigurationOptions(
        AllowDefault = true,
        DefaultValue = "https://invalid/registries-configuration-grpc")]
    string RegistriesConfigurationGrpc { get; }

    #endregion
}
