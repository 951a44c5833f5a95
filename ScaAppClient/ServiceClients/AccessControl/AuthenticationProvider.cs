/*
 * Describes one provider from the server's provider list; SSO login selects a provider by Name,
 * Active, IsExternal and ProviderType.
 */
namespace ScaAppClient.ServiceClients.AccessControl;

public class AuthenticationProvider
{
    public int Id { get; set; }
    public string Name { get; set; }
    public bool Active { get; set; }
    public int? ProviderId { get; set; }
    public bool IsExternal { get; set; }
    public string? ProviderType { get; set; }
}
