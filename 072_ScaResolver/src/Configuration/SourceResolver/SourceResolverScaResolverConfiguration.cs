/*
 * Supplies fixed scan settings, apart from an access token taken from an environment variable and
 * a service domain decoded from that token. Both are computed lazily on first use and then cached,
 * so later changes to the environment are not seen. The service counts as enabled only when both
 * values are non-empty.
 */
using System;
using System.Text;
using System.Text.Json;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace ScaResolver.Configuration.SourceResolver;

public class SourceResolverScaResolverConfiguration : ISourceResolverConfiguration
{
    private const string BrimeDorAuthTokenEnvVar = "BRIMEDOR_AUTH_TOKEN";
    private const string AstBaseUrlClaim = "ast-base-url";

    private readonly Lazy<string> _brimeDorAuthToken;
    private readonly Lazy<string> _brimeDorDomain;

    public SourceResolverScaResolverConfiguration()
    {
        _brimeDorAuthToken = new Lazy<string>(() =>
            Environment.GetEnvironmentVariable(BrimeDorAuthTokenEnvVar) ?? string.Empty
        );

        _brimeDorDomain = new Lazy<string>(ExtractBrimeDorDomainFromToken);
    }

    public int SandboxMaximumWaitTime => 180;

    public int SandboxDelayTimeInSeconds => 3;

    public int SandboxShutdownDelayInSeconds => 60;

    public int ScanResultsClientTimeoutInSeconds => 10;

    public bool DisablePackageManagersProxy => false;

    public int ScanResultsClientNumberOfRetries => 3;

    public string ExtractArchives => string.Empty;

    public string ScanResultsApi => string.Empty;

    public int ScanResultsPostInChunks => 300;

    public double Heartbeat => 10;

    public int ExtractDepth => 1;

    public int DeltaScanTtlInDays => 7;

    public bool IsCloud => false;

    public bool IsBrimeDor => !string.IsNullOrEmpty(_brimeDorDomain.Value) &&
                           !string.IsNullOrEmpty(_brimeDorAuthToken.Value);

    public bool IsDependencyResolutionEnabled => true;

    public bool IsFedrampEnvironment => false;

    /// <summary>
    /// A comma-separated list that includes multi-part entries such as .tar.gz.
    /// </summary>
    public string FingerprintExtensions =>
        ".dll,.pdb,.exe,.sys,.jar,.jad,.js,.ts,.cjs,.mjs,.tsx,.vue,.es,.es6,.pl,.pm,.php,.tar.gz,.whl,.egg,.nuspec,.nupkg,.c,.h,.cpp,.hpp,.cc,.cxx,.a,.lib,.so";

    public string BrimeDorDomain => _brimeDorDomain.Value;
    public string CloudConnectionsGrpc => "https://invalid";
    public string LinkResolverGrpc => "https://invalid";
    public string RepostoreGrpc => "https://invalid";
    public string RegistriesConfigurationGrpc => "https://invalid";
    public string DeltaScanResolverApi => "https://invalid";
    public int DeltaScanResolverClientTimeoutInSeconds => 3;
    public int DeltaScanResolverClientNumberOfRetries => 3;
    public string DeltaScanResolverApiResource => "/api/sca/delta-scan-resolver";
    public string HashMatchingApi => "/api/sca/hash-matching";

    public string BrimeDorAuthToken => _brimeDorAuthToken.Value;

    private string ExtractBrimeDorDomainFromToken()
    {
        string token = _brimeDorAuthToken.Value;

        if (string.IsNullOrEmpty(token))
        {
            return string.Empty;
        }

        try
        {
            string baseUrl = ExtractBaseUrlFromJwt(token);
            if (string.IsNullOrEmpty(baseUrl))
            {
                return string.Empty;
            }

            return baseUrl.TrimEnd('/');
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Expects three dot-separated parts and reads only the middle one, a base64url-encoded JSON
    /// payload; the other two parts are never examined.
    /// </summary>
    private static string ExtractBaseUrlFromJwt(string token)
    {
        string[] parts = token.Split('.');
        if (parts.Length != 3)
        {
            return string.Empty;
        }

        string payload = parts[1];
        // Base64url leaves out '=' padding, so a 10-character payload has remainder 2 and gets
        // "==". A remainder of 1 is left as it is, which fails to decode and ends in the caller's
        // catch.
        int padding = payload.Length % 4;
        string paddedPayload;

        switch (padding)
        {
            case 2:
                paddedPayload = payload + "==";
                break;
            case 3:
                paddedPayload = payload + "=";
                break;
            default:
                paddedPayload = payload;
                break;
        }

        // Maps the URL-safe alphabet back to standard base64 so that Convert can decode it.
        string standardBase64 = paddedPayload
            .Replace('-', '+')
            .Replace('_', '/');

        byte[] jsonBytes = Convert.FromBase64String(standardBase64);
        string jsonString = Encoding.UTF8.GetString(jsonBytes);

        using JsonDocument document = JsonDocument.Parse(jsonString);

        // If the root is not a JSON object, TryGetProperty throws. A claim that is JSON null
        // yields an empty string, while a non-string claim throws; the caller catches both throws.
        if (document.RootElement.TryGetProperty(AstBaseUrlClaim, out JsonElement astBaseUrl))
        {
            return astBaseUrl.GetString() ?? string.Empty;
        }

        return string.Empty;
    }
}
