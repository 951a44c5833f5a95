/*
 * Holds login data in one of two modes. The first is username, password and tenant, each required
 * to be non-blank. The second is an SSO provider name with a tenant, neither of which is
 * validated. AccessControlClient picks the login path from whether SsoProviderName is set.
 */
#region Usings

using System.Net;
using Peldera.Infra;

#endregion

namespace ScaAppClient.ServiceClients.AccessControl;

public sealed class AccessControlCredentials
{
    #region Private fields

    private readonly NetworkCredential _credentials;

    #endregion

    #region Constructor

    public AccessControlCredentials(string username, string password, string tenant)
    {
        Ensure.NotNullOrWhitespace(nameof(username), username);
        Ensure.NotNullOrWhitespace(nameof(password), password);
        Ensure.NotNullOrWhitespace(nameof(tenant), tenant);

        _credentials = new NetworkCredential(username, password);
        Tenant = tenant;
    }

    /// <summary>
    /// SSO authentication
    /// </summary>
    /// <param name="ssoProviderName">The name of the SSO provider</param>
    /// <param name="tenant">The tenant name used to log in (e.g. demo)</param>
    public AccessControlCredentials(string ssoProviderName, string tenant)
    {
        // This mode leaves the underlying NetworkCredential unset, so Username and Password must
        // not be read for SSO credentials.
        SsoProviderName = ssoProviderName;
        Tenant = tenant;
    }

    #endregion

    #region Public properties

    public string Username => _credentials.UserName;

    public string Password => _credentials.Password;

    public string? SsoProviderName { get; }

    public string Tenant { get; }

    #endregion
}
