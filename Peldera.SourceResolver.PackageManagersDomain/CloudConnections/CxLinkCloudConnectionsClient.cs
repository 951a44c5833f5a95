/*
 * Wraps another cloud connections client and replaces integration URLs that point at a CxLink on
 * the configured BrimeDor host with their resolved tunnel URLs. Integration ids pass straight
 * through to the inner client. Details are fetched from the inner client first. When the URL's
 * host matches the BrimeDor domain and its path starts with /link, the link id built from the
 * first two path segments is sent, with the scan's tenant id, to the link resolver gRPC service.
 * Resolver failures are logged and the unchanged details are returned.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Grpc.Core;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using GrpcCloudConnections;

namespace Peldera.SourceResolver.PackageManagersDomain.CloudConnections
{
    public sealed class CxLinkCloudConnectionsClient : ICloudConnectionsClient
    {
        private readonly ICloudConnectionsClient _cloudConnectionsClient;

        private readonly LinkResolver.LinkResolverClient _linkResolverClient;

        private readonly ISourceResolverConfiguration _sourceResolverConfiguration;

        private readonly IExtendedLogger _logger;

        private readonly IScanArguments _scanArguments;

        public CxLinkCloudConnectionsClient(
            ICloudConnectionsClient cloudConnectionsClient,
            LinkResolver.LinkResolverClient linkResolverClient,
            ISourceResolverConfiguration sourceResolverConfiguration,
            IScanArgumentsProvider scanArgumentsProvider,
            IExtendedLogger logger)
        {
            _cloudConnectionsClient = cloudConnectionsClient;
            _linkResolverClient = linkResolverClient;
            _sourceResolverConfiguration = sourceResolverConfiguration;
            _logger = logger;

            // Scan arguments are read once here, so every resolve request from this instance uses
            // the same TenantId.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
        }

        public Task<string> GetIntegrationId(string integrationName)
        {
            return _cloudConnectionsClient.GetIntegrationId(integrationName);
        }

        public async Task<IntegrationDetails> GetIntegrationDetails(string integrationId, string integrationName)
        {
            var integrationDetails = await _cloudConnectionsClient.GetIntegrationDetails(integrationId, integrationName);
            // Empty details are returned before any URL parsing.
            if (integrationDetails.IsEmpty())
                return integrationDetails;

            CxLinkValidation.MatchInvalidUrlInIntegration(integrationName, integrationDetails.Url);

            // Both Uri constructions sit outside the try, so an unparsable BrimeDor domain or
            // integration URL throws to the caller instead of being logged.
            var brimeDorUri = new Uri(_sourceResolverConfiguration.BrimeDorDomain);
            var integrationDetailsUri = new Uri(integrationDetails.Url);

            if (!IsCxLink(brimeDorUri, integrationDetailsUri))
                return integrationDetails;

            try
            {
                var absolutePathParts = integrationDetailsUri.PathAndQuery.Split('/', System.StringSplitOptions.RemoveEmptyEntries);
                var linkId = $"{integrationDetailsUri.GetLeftPart(UriPartial.Authority)}/{absolutePathParts[0]}/{absolutePathParts[1]}";
                var resolveLinkURLRequest = new ResolveLinkURLRequest { TenantId = _scanArguments.TenantId, LinkUrl = linkId };
                var resolveLinkURLResponse = await _linkResolverClient.ResolveLinkURLAsync(resolveLinkURLRequest);
                // Continuing the example, the result is TunnelUrl + "/repo/sub"; with only two
                // parts the tunnel URL is used alone.
                var urlPath = absolutePathParts.Length <= 2 ? resolveLinkURLResponse.TunnelUrl : $"{resolveLinkURLResponse.TunnelUrl}/{string.Join('/', absolutePathParts.Skip(2))}";
                // The with expression copies the record and changes only Url.
                return integrationDetails with { Url = urlPath };
            }
            catch (RpcException exception) when (exception.StatusCode == StatusCode.NotFound)
            {
                // NotFound from the resolver means the link isn't connected, so it is only a
                // warning.
                _logger.Warning($"CxLink not connected: {integrationDetails.Url}", exception);
            }
            catch (Exception exception)
            {
                // Any other failure lands here, including an index error when the link path has
                // fewer than two segments; the original details are still returned.
                _logger.Error($"Could not resolve CxLink: {integrationDetails.Url}", exception);
            }

            return integrationDetails;
        }

        private bool IsCxLink(Uri brimeDorUri, Uri integrationDetailsUri)
        {
            // The hosts are compared case-insensitively, and scheme and port are ignored; the path
            // check is a plain prefix match on /link.
            return integrationDetailsUri.Host.Equals(brimeDorUri.Host, System.StringComparison.InvariantCultureIgnoreCase)
                && integrationDetailsUri.AbsolutePath.StartsWith("/link", System.StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
