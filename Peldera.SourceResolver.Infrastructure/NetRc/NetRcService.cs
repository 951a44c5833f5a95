/*
 * Sends REST requests with credentials taken from a netrc file when one is found. The file is
 * located in a fixed order, parsed once and cached, and if it yields no entries the request goes
 * out unchanged. Otherwise an Authorization header is set and a Polly retry policy re-sends on 401
 * or on any exception. Each retry moves _authAttempts along the sequence: credentials for the
 * request's host, then the default entry, then no header at all.
 */
using System.Linq;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using System.IO.Abstractions;
using System.Net;
using Polly;
using RestSharp;
using IRestClient = Peldera.SourceResolver.Infrastructure.HttpRequests.IRestClient;

namespace Peldera.SourceResolver.Infrastructure.NetRc;

public sealed class NetRcService : INetRcService
{
    private const string UnixCredentialsName = ".netrc";
    private const string WindowsCredentialsName = "_netrc";

    private readonly INetRcParser _netRcParser;
    private readonly IUserContext _userContext;
    private readonly IProjectContext _projectContext;
    private readonly IScanArguments _scanArguments;
    private readonly IFileSystem _fileSystem;
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IExtendedLogger _logger;

    /// <summary>
    /// Shared by RequestCall, the retry callback and ConfigureAuthenticationHeader; each header
    /// change increments it, and RequestCall resets it to 0 for every request.
    /// </summary>
    private int _authAttempts;
    /// <summary>
    /// Null until the first RequestCall completes; after that the result, even an empty list, is
    /// reused.
    /// </summary>
    private IEnumerable<NetRcCredential>? _credentials;
    
    public NetRcService(
        INetRcParser netRcParser,
        IUserContextProvider userContextProvider,
        IProjectContextProvider projectContextProvider,
        IScanArgumentsProvider scanArgumentsProvider,
        IFileSystem fileSystem,
        IOperatingSystemProvider operatingSystemProvider,
        IExtendedLogger logger)
    {
        _netRcParser = netRcParser;
        _userContext = userContextProvider.GetUserContext();
        _projectContext = projectContextProvider.GetProjectContext();
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _fileSystem = fileSystem;
        _operatingSystemProvider = operatingSystemProvider;
        _logger = logger;
    }
    
    /// <summary>
    /// Credentials must be assigned before the header and policy are built, because the lookups
    /// below read _credentials with the null-forgiving operator.
    /// </summary>
    public async Task<IRestResponse> RequestCall(IRestClient httpClient, RestRequest request)
    {
        _credentials = await GetCredentials();
        
        if (!_credentials.Any())
            return await httpClient.ExecuteAsync(request);

        _logger.Debug("Found netrc credentials.");
        _authAttempts = 0;
        ConfigureAuthenticationHeader(httpClient, request);

        var policy = CreatePolicyForAuthenticatedRequests(httpClient, request);

        return await policy.ExecuteAsync(async () => await httpClient.ExecuteAsync(request));
    }

    private async Task<IEnumerable<NetRcCredential>> GetCredentials()
    {
        if (_credentials != null)
            return _credentials;
        
        var netRcPath = GetNetRcLocation();
        if (string.IsNullOrEmpty(netRcPath))
            return new List<NetRcCredential>();
        
        return await _netRcParser.Parse(netRcPath);
    }
    
    /// <summary>
    /// The retry count equals the number of credential sources present for this URI (0, 1 or 2),
    /// with a one-second wait before each retry. Example: with both host and default entries, the
    /// first send uses host credentials, a 401 retries with the default entry, and a second 401
    /// retries with no Authorization header. With neither, there are no retries and the single send
    /// goes out without the header.
    /// </summary>
    private Polly.Retry.AsyncRetryPolicy<IRestResponse> CreatePolicyForAuthenticatedRequests(IRestClient httpClient, RestRequest request)
    {
        var numberOfPossibleAttempts = 0;
        
        var uri = httpClient.BuildUri(request);
        var localAuthentication = GetLocalCredentials(uri);
        
        if (localAuthentication != null)
        {
            numberOfPossibleAttempts++;
        }
        
        var globalAuthentication = GetDefaultCredentials();
        if (globalAuthentication != null)
        {
            numberOfPossibleAttempts++;
        }
        
        return Policy
            .HandleResult<IRestResponse>(r => r.StatusCode == HttpStatusCode.Unauthorized)
            .Or<Exception>()
            .WaitAndRetryAsync(numberOfPossibleAttempts, _ => TimeSpan.FromSeconds(1), (_, _) =>
            {
                _logger.Debug($"Unauthorized - Retrying {_authAttempts} attempt");
                ConfigureAuthenticationHeader(httpClient, request);
            });
    }

    /// <summary>
    /// Cases 1 and 2 recurse when their source is missing, so the counter skips ahead to the next
    /// available step; any count of 3 or more removes the header.
    /// </summary>
    private void ConfigureAuthenticationHeader(IRestClient httpClient, RestRequest request)
    {
        _authAttempts++;

        switch (_authAttempts)
        {
            case 1:
                var uri = httpClient.BuildUri(request);
                var localPrecedence = GetLocalCredentials(uri);
                if (localPrecedence is null)
                {
                    ConfigureAuthenticationHeader(httpClient, request);
                    return;
                }
                httpClient.AddBasicAuthentication(request, localPrecedence.Login, localPrecedence.Password);
                break;
            case 2:
                var globalPrecedence = GetDefaultCredentials();
                if (globalPrecedence is null)
                {
                    ConfigureAuthenticationHeader(httpClient, request);
                    return;
                }
                httpClient.AddBasicAuthentication(request, globalPrecedence!.Login, globalPrecedence.Password);
                break;
            default:
                httpClient.RemoveHeader(request, "Authorization");
                break;
        }
    }
    
    private NetRcCredential? GetLocalCredentials(Uri uri)
    {
        // Matches either the bare host or host:port, ignoring case: an entry for pkg.local:8443
        // matches only requests to that port, while an entry for pkg.local matches any port.
        return _credentials!.FirstOrDefault(a => a.Machine.Equals(uri.Host, StringComparison.OrdinalIgnoreCase)
            || a.Machine.Equals(uri.Authority, StringComparison.OrdinalIgnoreCase));
    }

    private NetRcCredential? GetDefaultCredentials() => _credentials!.FirstOrDefault(a => a.IsDefault);

    /// <summary>
    /// Search order is the path from the scan arguments, then .netrc and _netrc in the project
    /// directory whatever the OS, then the user directory with the OS-specific name. An empty
    /// string means no file was found.
    /// </summary>
    private string? GetNetRcLocation()
    {
        if (_fileSystem.File.Exists(_scanArguments.NetRcPath))
        {
            return _scanArguments.NetRcPath;
        }
        
        // Projects
        var pathToCheck = _fileSystem.Path.Combine(_projectContext.ProjectPath, UnixCredentialsName);
        if (_fileSystem.File.Exists(pathToCheck))
        {
            return pathToCheck;
        }
        
        pathToCheck = _fileSystem.Path.Combine(_projectContext.ProjectPath, WindowsCredentialsName);
        if (_fileSystem.File.Exists(pathToCheck))
        {
            return pathToCheck;
        }

        // User
        var userPath = _userContext.GetUserFilePath();
        pathToCheck = _fileSystem.Path.Combine(userPath, GetNetRcFileName());
        if (_fileSystem.File.Exists(pathToCheck))
        {
            return pathToCheck;
        }

        return string.Empty;
    }

    private string GetNetRcFileName()
    {
        return _operatingSystemProvider.IsWindows() ? WindowsCredentialsName : UnixCredentialsName;
    }
}
