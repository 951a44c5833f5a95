/*
 * Turns command-line proxy strings into at most one HTTP proxy and one HTTPS proxy, keyed by type.
 * Each string is checked against one regex whose named groups supply the type, host, port and
 * optional credentials. Any malformed or duplicate entry stops the whole parse with an
 * ArgumentException. An empty collection yields an empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using static ScaResolver.Utils.EnvironmentVariableExtension;
using static Peldera.Infra.EnumerableExtensions;

namespace ScaResolver.Utils
{
    public static class ProxyArgumentsParser
    {
        private const string TypeKey = "type";
        private const string HostKey = "host";
        private const string PortKey = "port";
        private const string UsernameKey = "username";
        private const string PasswordKey = "password";

        private static readonly Regex ProxyRegex = new(
                $"(?<{TypeKey}>http|https)(\\:)(?<{HostKey}>[0-9a-zA-Z-.]+)(\\:)(?<{PortKey}>\\d{{1,5}})((\\@)(?<{UsernameKey}>[^:@]+)(\\:)(?<{PasswordKey}>.+))?$");

        public static IDictionary<ProxyType, Proxy> ParseProxies(ICollection<string> proxies)
        {
            var parsedProxies = new Dictionary<ProxyType, Proxy>();
            foreach (var proxy in proxies)
            {
                if (ProxyRegex.IsMatch(proxy))
                {
                    var match = ProxyRegex.Match(proxy);
                    var typeVal = match.Groups[TypeKey].Value;
                    var host = match.Groups[HostKey].Value;
                    var port = match.Groups[PortKey].Value;
                    var username = match.Groups[UsernameKey].Value;
                    var password = match.Groups[PasswordKey].Value;

                    var (type, newProxy) = typeVal.ToLower() switch
                    {
                        "http" => (ProxyType.Http, new Proxy { Host = host, Port = port }),
                        "https" => (ProxyType.Https, new Proxy { Host = host, Port = port }),
                        _ => throw new ArgumentException(
                            "Unable to retrieve proxy type. Please make sure you are using http and/or https as proxy types."),
                    };

                    // Credentials are set only when both parts are non-empty. For example,
                    // https:proxyhost:8080@bob:PROXY_PW gives Host proxyhost, Port "8080" and User
                    // bob, with Password set to PROXY_PW's value if that variable exists, or else
                    // to the text PROXY_PW.
                    if (!username.IsNullOrEmpty() && !password.IsNullOrEmpty())
                    {
                        newProxy.User = username;
                        newProxy.Password = password.EnvironmentVariableOrValue();
                    }

                    // A second entry of the same type throws instead of replacing the first one.
                    if (parsedProxies.ContainsKey(type))
                        throw new ArgumentException(
                            "Proxy type already exists. Please make sure there is only one proxy for each type (HTTP and/or HTTPS).");
                    parsedProxies[type] = newProxy;
                }
                else
                {
                    throw new ArgumentException(
                        "Unable to retrieve proxy string components.\nProxy strings should be http:HOSTNAME:PORT and/or https:HOSTNAME:PORT .\nIf the proxy needs authentication, please include it as so: http:HOSTNAME:PORT@USERNAME:PASSWORD and/or https:HOSTNAME:PORT@USERNAME:PASSWORD .");
                }
            }

            return parsedProxies;
        }
    }
}
