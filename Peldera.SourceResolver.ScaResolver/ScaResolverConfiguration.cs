/*
 * Hard-codes every ISourceResolverConfiguration value. Cloud and BrimeDor modes are off,
 * dependency resolution is on, and each service address uses the host "invalid". Nothing here
 * reads outside input, so changing a setting means editing this class.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.ScaResolver;

[ExcludeFromCodeCoverage]
internal sealed class ScaResolverConfiguration : ISourceResolverConfiguration
{
    public int SandboxMaximumWaitTime => 180;

    public int SandboxDelayTimeInSeconds => 3;

    public int SandboxShutdownDelayInSeconds => 60;

    public int ScanResultsClientTimeoutInSeconds => 10;

    public bool DisablePackageManagersProxy => false;

    public int ScanResultsClientNumberOfRetries => 3;

    public string ExtractArchives => string.Empty;

    public string ScanResultsApi => string.Empty;

    public int CloudConnectionsApiPageSize => 100;

    public int ScanResultsPostInChunks => 300;

    public double Heartbeat => 10d;
    public int ExtractDepth => 1;

    public bool IsCloud => false;

    public int DeltaScanTtlInDays => 7;

    public bool IsBrimeDor => false;

    public bool IsDependencyResolutionEnabled => true;


    /// <summary>
    /// GetFingerprintExtensions splits this list on commas into patterns like "*.dll", and
    /// multi-part entries such as ".tar.gz" become "*.tar.gz".
    /// </summary>
    public string FingerprintExtensions => ".dll,.pdb,.exe,.sys,.jar,.jad,.js,.ts,.cjs,.mjs,.tsx,.vue,.es,.es6,.pl,.pm,.php,.tar.gz,.whl,.egg,.nuspec,.nupkg,.c,.h,.cpp,.hpp,.cc,.cxx,.a,.lib,.so";
    public string BrimeDorDomain => "https://invalid";

    public string CloudConnectionsApi => "https://invalid";

    public string CloudConnectionsGrpc => "http://invalid";

    public string LinkResolverGrpc => "http://invalid";

    public string RepostoreGrpc => "http://invalid";

    public string RegistriesConfigurationGrpc => "http://invalid";
}
