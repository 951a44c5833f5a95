/*
 * Turns proxy strings of the form type:host:port, optionally followed by @user:password, into a
 * dictionary with at most one Proxy per type, Http or Https. Each string is matched against one
 * regex, mapped to a proxy type, and given credentials only when both parts are present. A string
 * that fails to match, or a second string for a type already seen, throws ArgumentException, and
 * an empty collection yields an empty dictionary.
 */
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.HttpRequests;

namespace ScaResolver.Utils;

public static class ProxyArgumentsParser
{
    private const string TypeKey = "type";
    private const string HostKey = "host";
    private const string PortKey = "port";
    private const string UsernameKey = "username";
    private const string PasswordKey = "password";
    private static readonly Regex ProxyRegex = new Regex($@"(?<{TypeKey}>http|https)(\:)(?<{HostKey}>[0-9a-zA-Z-.]+)(\:)(?<{PortKey}>\d{{1,5}})((\@)(?<{UsernameKey}>[^:@]+)(\:)(?<{PasswordKey}>.+))?$");

    public static IDictionary<ProxyType, Proxy> ParseProxies(ICollection<string> proxies)
    {
        var dict = new Dictionary<ProxyType, Proxy>();

        foreach (var p in proxies)
        {
            if (ProxyRegex.IsMatch(p))
            {
                var match = ProxyRegex.Match(p);
                var type = match.Groups[TypeKey].Value;
                var host = match.Groups[HostKey].Value;
                var port = match.Groups[PortKey].Value;
                var username = match.Groups[UsernameKey].Value;
                var password = match.Groups[PasswordKey].Value;

                (var proxyType, var proxy) = type.ToLower() switch
                {
                    "http" => (ProxyType.Http, new Proxy { Host = host, Port = port }),
                    "https" => (ProxyType.Https, new Proxy { Host = host, Port = port }),
                    _ => throw new ArgumentException("Unable to retrieve proxy type. Please make sure you are using http and/or https as proxy types.")
                };

                // Credentials are set only when both username and password captured text, and the
                // password goes through EnvironmentVariableOrValue.
                if (!username.IsNullOrEmpty() && !password.IsNullOrEmpty())
                {
                    proxy.User = username;
                    proxy.Password = password.EnvironmentVariableOrValue();
                }

                // A duplicate type is rejected instead of overwritten, so two http entries throw.
                if (dict.ContainsKey(proxyType))
                    throw new ArgumentException("Proxy type already exists. Please make sure there is only one proxy for each type (HTTP and/or HTTPS).");

                dict[proxyType] = proxy;
            }
            else
            {
                throw new ArgumentException($"Unable to retrieve proxy string components.\nProxy strings should be http:HOSTNAME:PORT and/or https:HOSTNAME:PORT .\nIf the proxy needs authentication, please include it as so: http:HOSTNAME:PORT@USERNAME:PASSWORD and/or https:HOSTNAME:PORT@USERNAME:PASSWORD .");
            }
        }

        return dict;
    }
}
