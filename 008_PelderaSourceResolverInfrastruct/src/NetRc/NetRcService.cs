/*
 * Sends REST requests with basic authentication taken from a netrc file when one is found. The
 * file is looked up in the project root and then in the user's home folder, parsed once and cached
 * on the instance. When no credentials exist, RequestCall sends the request plainly. Otherwise it
 * sets the first header through ConfigureAuthenticationHeader and runs the request under a Polly
 * retry policy. Each retry, triggered by a 401 response or an exception, advances the same
 * counter: matching machine first, then the default entry, then no Authorization header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Polly;
using RestSharp;
using IRestClient = Peldera.SourceResolver.Infrastructure.HttpRequests.IRestClient;

namespace Peldera.SourceResolver.Infrastructure.NetRc
{
    [PublicAPI]
    public sealed class NetRcService : INetRcService
    {
        private const string UnixCredentialsName = ".netrc";

        private const string WindowsCredentialsName = "_netrc";

        private readonly INetRcParser _netRcParser;

        private readonly IUserContext _userContext;

        private readonly IProjectContext _projectContext;

        private readonly IFileSystem _fileSystem;

        private readonly IOperatingSystemProvider _operatingSystemProvider;

        private readonly IExtendedLogger _logger;

        /// <summary>
        /// RequestCall, the retry callback and ConfigureAuthenticationHeader all share this
        /// counter. It is reset per request, so one request's sequence relies on no overlapping
        /// RequestCall on the same instance.
        /// </summary>
        private int _authAttempts;
        /// <summary>
        /// This is null until the first RequestCall and cached afterwards; an empty list stands for
        /// no netrc file.
        /// </summary>
        private IEnumerable<NetRcCredential> _credentials;

        public NetRcService(
            INetRcParser netRcParser,
            IUserContextProvider userContextProvider,
            IProjectContextProvider projectContextProvider,
            IFileSystem fileSystem,
            IOperatingSystemProvider operatingSystemProvider,
            IExtendedLogger logger)
        {
            _netRcParser = netRcParser;
            _userContext = userContextProvider.GetUserContext();
            _projectContext = projectContextProvider.GetProjectContext();
            _fileSystem = fileSystem;
            _operatingSystemProvider = operatingSystemProvider;
            _logger = logger;
        }

        public async Task<IRestResponse> RequestCall(IRestClient httpClient, IRestRequest request)
        {
            _credentials = await GetCredentials();
            IRestResponse response;

            if (!_credentials.Any())
            {
                response = await httpClient.ExecuteAsync(request);
            }
            else
            {
                _logger.Debug("Found netrc credentials.");
                // Resetting before the first ConfigureAuthenticationHeader makes that call start
                // at step 1, the matching-machine credential.
                _authAttempts = 0;
                ConfigureAuthenticationHeader(httpClient, request);
                response = await CreatePolicyForAuthenticadedRequests(httpClient, request)
                    .ExecuteAsync(async () => await httpClient.ExecuteAsync(request));
            }

            return response;
        }

        private async Task<IEnumerable<NetRcCredential>> GetCredentials()
        {
            if (_credentials is not null)
            {
                return _credentials;
            }

            var netRcFileLocation = GetNetRcLocation();

            return string.IsNullOrEmpty(netRcFileLocation)
                ? new List<NetRcCredential>()
                : await _netRcParser.Parse(netRcFileLocation);
        }

        private Polly.Retry.AsyncRetryPolicy<IRestResponse> CreatePolicyForAuthenticadedRequests(
            IRestClient httpClient,
            IRestRequest request)
        {
            // One retry is allowed per credential kind present. With both a matching machine and a
            // default entry there are two retries: local header, then default header, then the
            // header removed, three sends in all. With only a default entry, the first send uses
            // it and the single retry goes out unauthenticated.
            var attemptsCount = 0;
            var uri = httpClient.BuildUri(request);

            if (GetLocalCredentials(uri) is not null)
            {
                attemptsCount++;
            }

            if (GetDefaultCredentials() is not null)
            {
                attemptsCount++;
            }

            var retryPolicy = Policy
                              .HandleResult<IRestResponse>(
                                  r => r.StatusCode == HttpStatusCode.Unauthorized)
                              .Or<Exception>()
                              .WaitAndRetryAsync(attemptsCount, _ =>
                              {
                                  return TimeSpan.FromSeconds(1);
                              }, (_, _) =>
                              {
                                  _logger.Debug($"Unauthorized - Retrying {_authAttempts} attempt");
                                  ConfigureAuthenticationHeader(httpClient, request);
                              });

            return retryPolicy;
        }

        private void ConfigureAuthenticationHeader(IRestClient httpClient, IRestRequest request)
        {
            _authAttempts++;

            // Each call advances one step, and a step with no credential recurses into the next.
            // With neither credential, a single call therefore lands in the default case and
            // removes the header.
            switch (_authAttempts)
            {
                // First, try local matching machine (netrc + uri host/authority)
                case 1:
                {
                    var uri = httpClient.BuildUri(request);
                    var resolvedNetRcCredential = GetLocalCredentials(uri);

                    if (resolvedNetRcCredential is null)
                    {
                        ConfigureAuthenticationHeader(httpClient, request);
                        break;
                    }

                    httpClient.AddBasicAuthentication(request, resolvedNetRcCredential.Login,
                        resolvedNetRcCredential.Password);

                    break;
                }

                // Then, try default machine credentials (netrc)
                case 2:
                {
                    var resolvedNetRcCredential = GetDefaultCredentials();

                    if (resolvedNetRcCredential is null)
                    {
                        ConfigureAuthenticationHeader(httpClient, request);
                        break;
                    }

                    httpClient.AddBasicAuthentication(request, resolvedNetRcCredential.Login,
                        resolvedNetRcCredential.Password);

                    break;
                }
                default:
                    // The header is removed by the name "Authorization", so the retried request
                    // carries no credentials.
                    httpClient.RemoveHeader(request, HttpRequestHeader.Authorization.ToString());

                    break;
            }
        }

        private NetRcCredential GetLocalCredentials(Uri uri)
        {
            // Machine matches either the bare host or the authority, which includes a non-default
            // port, so "host1:8443" matches a request to port 8443 on host1. Default entries have
            // an empty machine and never match.
            return _credentials.FirstOrDefault(a =>
                a.Machine.Equals(uri.Host, StringComparison.OrdinalIgnoreCase) ||
                a.Machine.Equals(uri.Authority, StringComparison.OrdinalIgnoreCase));
        }

        private NetRcCredential GetDefaultCredentials()
        {
            return _credentials.FirstOrDefault(a => a.IsDefault);
        }

        private string GetNetRcLocation()
        {
            // Try using .netrc or _netrc in the project base
            var filePath = Path.Combine(_projectContext.ProjectPath, UnixCredentialsName);

            if (_fileSystem.FileExists(filePath))
            {
                return filePath;
            }

            filePath = Path.Combine(_projectContext.ProjectPath, WindowsCredentialsName);

            if (_fileSystem.FileExists(filePath))
            {
                return filePath;
            }

            // Fall back to home .netrc/_netrc
            filePath = Path.Combine(_userContext.GetUserFilePath(), GetNetRcFileName());

            if (_fileSystem.FileExists(filePath))
            {
                return filePath;
            }

            return string.Empty;
        }

        private string GetNetRcFileName()
        {
            return _operatingSystemProvider.IsWindows() ? WindowsCredentialsName : UnixCredentialsName;
        }
    }
}
