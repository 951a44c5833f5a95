// Stand-in for the SCA cloud that ScaAppClient (037) talks to: the access-control token server (with the SSO provider
// list and a SAML-like external login), risk/project management, project settings, uploads and scans, the GraphQL BFF
// (summary and container vulnerabilities), policy management and report export. The real cloud can't be reached from
// here, so this small ASP.NET Core app answers the same routes on 127.0.0.1 and computes its answers from the uploaded
// zip and a small advisories file (advisories.json, next to the binary or given with --advisories).
//
//   ScaCloud --port 5080 --user demo:alice:secret [--read-only-user demo:bob:secret] [--sso-provider MySaml]
//            [--advisories advisories.json] [--break-build-severity High]
//
// --port 0 takes any free port; the address is printed on start.

using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

namespace ScaCloud;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        WebApplication app;
        try
        {
            app = ScaCloudServer.Create(ScaCloudOptions.Parse(args));
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine(e.Message);
            Console.Error.WriteLine("usage: ScaCloud --port N --user ACCOUNT:USER:PASSWORD [--read-only-user ACCOUNT:USER:PASSWORD] " +
                                    "[--sso-provider NAME] [--advisories FILE] [--break-build-severity Critical|High|Medium|Low]");
            return 2;
        }

        await app.StartAsync();
        Console.WriteLine($"ScaCloud listening on {string.Join(", ", app.Urls)}");
        await app.WaitForShutdownAsync();
        return 0;
    }
}

public sealed record CloudUser(string Account, string Username, string Password, bool ReadOnly);

public sealed class ScaCloudOptions
{
    public int Port { get; set; } = -1;
    public List<CloudUser> Users { get; } = new();
    public List<string> SsoProviders { get; } = new();
    public string AdvisoriesFile { get; set; } = Path.Combine(AppContext.BaseDirectory, "advisories.json");
    public Severity BreakBuildSeverity { get; set; } = Severity.High;

    public static ScaCloudOptions Parse(string[] args)
    {
        var options = new ScaCloudOptions();
        for (var i = 0; i < args.Length; i++)
        {
            var value = i + 1 < args.Length ? args[i + 1] : throw new ArgumentException($"{args[i]} needs a value");
            switch (args[i++])
            {
                case "--port": options.Port = int.Parse(value); break;
                case "--advisories": options.AdvisoriesFile = value; break;
                case "--sso-provider": options.SsoProviders.Add(value); break;
                case "--break-build-severity": options.BreakBuildSeverity = Enum.Parse<Severity>(value, true); break;
                case "--user": options.Users.Add(ParseUser(value, false)); break;
                case "--read-only-user": options.Users.Add(ParseUser(value, true)); break;
                default: throw new ArgumentException($"unknown option {args[i - 1]}");
            }
        }

        if (options.Port < 0) throw new ArgumentException("--port is required");
        return options;
    }

    private static CloudUser ParseUser(string value, bool readOnly)
    {
        var parts = value.Split(':', 3);
        if (parts.Length != 3) throw new ArgumentException($"a user is ACCOUNT:USER:PASSWORD, not '{value}'");
        return new CloudUser(parts[0], parts[1], parts[2], readOnly);
    }
}

internal static class JsonNodeExtensions
{
    /// <summary>Property lookup ignoring case: the client sends camelCase bodies, the resolver result is PascalCase.</summary>
    public static JsonNode Prop(this JsonNode node, string name) =>
        node is JsonObject obj ? obj.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value : null;

    public static string Str(this JsonNode node, string name) =>
        node.Prop(name) is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    public static bool Bool(this JsonNode node, string name) =>
        node.Prop(name) is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    public static IEnumerable<JsonNode> Items(this JsonNode node, string name) =>
        node.Prop(name) is JsonArray a ? a.Where(x => x != null) : Enumerable.Empty<JsonNode>();
}
