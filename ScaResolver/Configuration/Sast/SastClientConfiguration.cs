/*
 * Supplies the SAST client settings as fixed values: host, API version, polling interval, timeout,
 * parallelism and retries are constants, and the environment-variable key names come from
 * SastEnvironmentVariableNames. A few settable properties are left for callers to assign, and
 * several carry ConfigurationOptions(AllowDefault = true).
 */
using Peldera.Infra;
using Peldera.SastCorrelationInfra.Interfaces;

namespace ScaResolver.Configuration.Sast;

public sealed class SastClientConfiguration : ISastClientConfiguration
{
    /// <summary>
    /// These values are constants, so no configuration file or flag can change them.
    /// </summary>
    public string SastProxyHost => "http://nohost";
    public int StatusCheckIntervalInSeconds => 1;
    public string SastProxyApiVersion => "v1";
    public int ScanTimeoutInMinutes => 2;
    public int ParallelScans => 1;
    public int Retries => 1;

    [ConfigurationOptions(AllowDefault = true)]
    public int OldResultsThresholdMinutes { get; init; }

    [ConfigurationOptions(AllowDefault = true)]
    public int EngineResultsSendTimeOut { get; set; }

    [ConfigurationOptions(AllowDefault = true)]
    public int EngineResultsReceiveTimeOut { get; set; }

    public bool UseSastEngineDiscovery { get; set; }

    /// <summary>
    /// The only settable string here with a non-empty starting value.
    /// </summary>
    public string SastUnSupportedLanguagesString { get; set; } = "JavaScript";

    [ConfigurationOptions(AllowDefault = true)]
    public ISastEnvironmentVariableNames SastEnvironmentVariableNames { get; } = new SastEnvironmentVariableNames();

    public int StartScanTimeoutSeconds { get; set; }
}

/// <summary>
/// Returns constant key names for the SAST server, user, project and credential entries; the
/// project-name key is an empty string.
/// </summary>
public sealed class SastEnvironmentVariableNames : ISastEnvironmentVariableNames
{
    public string SastServerUrlKeyName => "surl";
    public string SastServerUserKeyName => "susr";
    public string SastProjectIdKeyName => "sproject";
    public string SastProjectNameKeyName => string.Empty;
    public string SastCredentialsTypeKeyName => "scredstype";
    public string SastCredentialsValueKeyName => "scredsval";
}
