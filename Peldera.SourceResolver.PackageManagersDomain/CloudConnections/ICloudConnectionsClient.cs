/*
 * Resolves an integration ID from its name, then fetches the integration's details using both the
 * ID and the name.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.CloudConnections;

public interface ICloudConnectionsClient
{
    Task<string> GetIntegrationId(string integrationName);
    Task<IntegrationDetails> GetIntegrationDetails(string integrationId, string integrationName);
}
