namespace Peldera.MicroserviceCommunication.ApiClient;

/// <summary>REST client for the calls one service makes to another; each authorization starts a fresh state.</summary>
public interface IMicroserviceRestClient
{
    IMicroserviceRestClientState UseAuthorization(string token);
}
