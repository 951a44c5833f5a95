// Part of the ScaCloud stand-in (see Program.cs): the routes and the in-memory state behind them.

using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ScaCloud;

public sealed class Project
{
    public Guid Id { get; init; }
    public string Name { get; init; }
    public JsonNode AssignedTeams { get; set; } = new JsonArray();
    public JsonNode Tags { get; set; } = new JsonObject();
    public bool? EnableExploitablePath { get; set; }
    public string PythonVersion { get; set; }
}

public sealed class Scan
{
    public Guid Id { get; init; }
    public Guid ProjectId { get; init; }
    public DateTime CreatedOn { get; init; }
    public ScanAnalysis Analysis { get; init; }
    public int StatusRequests { get; set; }
}

public sealed record Session(CloudUser User, DateTime Expires);

public static class ScaCloudServer
{
    private const int TokenLifetimeSeconds = 3600;

    public static WebApplication Create(ScaCloudOptions options)
    {
        var advisories = AdvisoryDatabase.Load(options.AdvisoriesFile);
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{options.Port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();

        var gate = new object();
        var sessions = new Dictionary<string, Session>();
        var projects = new Dictionary<Guid, Project>();
        var uploads = new Dictionary<Guid, (string Username, byte[] Zip)>();
        var lastUpload = new Dictionary<string, Guid>();
        var scans = new Dictionary<Guid, Scan>();
        var exports = new Dictionary<Guid, (byte[] File, string Error)>();

        // Every service route wants a live bearer token; a read-only user may only read.
        string[] openRoutes = { "/identity/", "/authenticationproviders/", "/sso/", "/storage/" };
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path.Value ?? "";
            if (openRoutes.Any(path.StartsWith))
            {
                await next(context);
                return;
            }

            var header = context.Request.Headers.Authorization.ToString();
            Session session;
            lock (gate)
            {
                sessions.TryGetValue(header.StartsWith("Bearer ") ? header[7..] : "", out session);
            }

            if (session == null || session.Expires < DateTime.UtcNow)
            {
                // This stub answers a missing, unknown or expired bearer token with a bare 401 and
                // no WWW-Authenticate header. A resource server using the OAuth 2.0 bearer token
                // scheme sends that header with the challenge.
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            if (session.User.ReadOnly && !HttpMethods.IsGet(context.Request.Method))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsJsonAsync(new { errorMessage = new[] { $"{session.User.Username} may not change anything" } });
                return;
            }

            context.Items["user"] = session.User;
            await next(context);
        });

        string NewToken(CloudUser user)
        {
            var token = Guid.NewGuid().ToString("N");
            lock (gate) sessions[token] = new Session(user, DateTime.UtcNow.AddSeconds(TokenLifetimeSeconds));
            return token;
        }

        // Access control: resource-owner password grant.
        app.MapPost("/identity/connect/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var account = form["acr_values"].ToString().Replace("Tenant:", "");
            var user = options.Users.FirstOrDefault(u => u.Account == account && u.Username == form["username"] && u.Password == form["password"]);
            if (form["grant_type"] != "password" || user == null)
            {
                // Here a wrong grant type and an unknown user both get invalid_grant with status
                // 401. An OAuth 2.0 token endpoint instead answers unsupported_grant_type for a
                // grant type it does not support, and gives these error responses status 400.
                return Results.Json(new { error = "invalid_grant" }, statusCode: StatusCodes.Status401Unauthorized);
            }

            return Results.Json(new { access_token = NewToken(user), token_type = "Bearer", expires_in = TokenLifetimeSeconds, scope = form["scope"].ToString() });
        });

        // SSO: the providers of an account, and a SAML-like sign-in whose login page a browser submits.
        app.MapGet("/authenticationproviders/{account}", (string account) =>
            options.SsoProviders.Select((name, i) => new { id = i + 1, name, active = true, providerId = i + 1, isExternal = true, providerType = "SAML" }));
        app.MapPost("/identity/externalLogin", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            return Results.Redirect($"/sso/{form["providerid"]}/login?redirectUrl={Uri.EscapeDataString(form["redirectUrl"].ToString())}");
        });
        app.MapGet("/sso/{providerId:int}/login", (int providerId) => Results.Content(
            $"<html><body><form method=\"post\"><p>Stand-in sign-in for {WebUtility.HtmlEncode(options.SsoProviders.ElementAtOrDefault(providerId - 1))}</p>" +
            "<button type=\"submit\">Sign in</button></form></body></html>", "text/html"));
        app.MapPost("/sso/{providerId:int}/login", (int providerId, string redirectUrl) =>
        {
            var provider = options.SsoProviders.ElementAtOrDefault(providerId - 1);
            if (provider == null || redirectUrl == null) return Results.NotFound();
            // redirectUrl is the authorize callback: its redirect_uri carries a '#', so split the query by hand.
            var query = redirectUrl[(redirectUrl.IndexOf('?') + 1)..].Split('&').Select(p => p.Split('=', 2))
                .ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
            var token = NewToken(new CloudUser("", provider, "", false));
            // The id_token here is a random 32-hex-digit value, not a signed JWT with the user's
            // claims as an OpenID Connect ID token is, so a client that decodes it as a JWT can
            // read no claims from this stub.
            return Results.Redirect($"{query.GetValueOrDefault("redirect_uri")}id_token={Guid.NewGuid():N}&access_token={token}" +
                                    $"&token_type=Bearer&expires_in={TokenLifetimeSeconds}&scope={query.GetValueOrDefault("scope")}" +
                                    $"&state={query.GetValueOrDefault("state")}&session_state={Guid.NewGuid():N}");
        });

        // Projects and their settings.
        app.MapGet("/risk-management/projects", (string name) =>
        {
            lock (gate)
            {
                var project = projects.Values.FirstOrDefault(p => p.Name == name);
                return project == null ? Results.NotFound() : Results.Json(ProjectJson(project));
            }
        });
        app.MapPost("/risk-management/projects", async (HttpRequest request) =>
        {
            var body = await ReadJson(request);
            var name = body.Str("name");
            if (string.IsNullOrWhiteSpace(name)) return Results.BadRequest();
            lock (gate)
            {
                if (projects.Values.Any(p => p.Name == name)) return Results.Conflict();
                var project = new Project { Id = Guid.NewGuid(), Name = name };
                Update(project, body);
                projects[project.Id] = project;
                return Results.Json(ProjectJson(project), statusCode: StatusCodes.Status201Created);
            }
        });
        app.MapPut("/risk-management/projects/{id:guid}", async (Guid id, HttpRequest request) =>
        {
            var body = await ReadJson(request);
            lock (gate)
            {
                if (!projects.TryGetValue(id, out var project)) return Results.NotFound();
                Update(project, body);
                return Results.NoContent();
            }
        });
        app.MapGet("/settings/projects/{id:guid}", (Guid id) =>
        {
            lock (gate)
            {
                return projects.TryGetValue(id, out var p)
                    ? Results.Json(new { enableExploitablePath = p.EnableExploitablePath, pythonVersion = p.PythonVersion })
                    : Results.NotFound();
            }
        });
        app.MapPut("/settings/projects/{id:guid}", async (Guid id, HttpRequest request) =>
        {
            var body = await ReadJson(request);
            lock (gate)
            {
                if (!projects.TryGetValue(id, out var p)) return Results.NotFound();
                p.EnableExploitablePath = body.Prop("enableExploitablePath") is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
                p.PythonVersion = body.Str("pythonVersion");
                return Results.NoContent();
            }
        });

        // Uploads and scans: a scan takes the last zip its user uploaded.
        app.MapPost("/api/uploads", (HttpContext context) =>
        {
            var id = Guid.NewGuid();
            lock (gate) uploads[id] = (((CloudUser)context.Items["user"])!.Username, null);
            return Results.Json(new { url = $"{context.Request.Scheme}://{context.Request.Host}/api/uploads/{id}" });
        });
        app.MapPut("/api/uploads/{id:guid}", async (Guid id, HttpContext context) =>
        {
            using var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            lock (gate)
            {
                if (!uploads.TryGetValue(id, out var upload)) return Results.NotFound();
                uploads[id] = (upload.Username, body.ToArray());
                lastUpload[upload.Username] = id;
                return Results.Ok();
            }
        });
        app.MapPost("/api/scans", async (HttpContext context) =>
        {
            var body = await ReadJson(context.Request);
            var user = (CloudUser)context.Items["user"];
            lock (gate)
            {
                if (!Guid.TryParse(body.Prop("project")?.Str("id"), out var projectId) || !projects.ContainsKey(projectId))
                    return Results.NotFound();
                if (!lastUpload.Remove(user!.Username, out var uploadId))
                    return Results.BadRequest(new { errorMessage = new[] { "No upload to scan" } });
                var scan = new Scan
                {
                    Id = Guid.NewGuid(), ProjectId = projectId, CreatedOn = DateTime.UtcNow,
                    Analysis = ScanAnalysis.Analyze(uploads[uploadId].Zip, advisories)
                };
                scans[scan.Id] = scan;
                return Results.Json(new { id = scan.Id }, statusCode: StatusCodes.Status201Created);
            }
        });
        // A scan reports Scanning once, then Done (or Failed when its zip held no resolver result).
        app.MapGet("/risk-management/scans/{id:guid}/status", (Guid id) =>
        {
            lock (gate)
            {
                if (!scans.TryGetValue(id, out var scan)) return Results.NotFound();
                var name = scan.StatusRequests++ == 0 ? "Scanning" : scan.Analysis == null ? "Failed" : "Done";
                return Results.Json(new { name, message = "" });
            }
        });
        app.MapGet("/risk-management/riskReports/{id:guid}/warnings", (Guid id) =>
        {
            var scan = FinishedScan(id);
            return scan == null ? Results.NotFound()
                : Results.Json(scan.Analysis.Warnings.Select(w => new { warningCode = w.WarningCode, affectedFiles = w.AffectedFiles }));
        });
        app.MapGet("/policy-management/policy-evaluation", (Guid reportId) =>
        {
            var scan = FinishedScan(reportId);
            return scan == null ? Results.NotFound() : Results.Json(scan.Analysis.EvaluatePolicy(options.BreakBuildSeverity));
        });

        // The BFF: only the two queries the client sends, told apart by their root field.
        app.MapPost("/graphql/graphql", async (HttpRequest request) =>
        {
            var body = await ReadJson(request);
            var (query, variables) = (body.Str("query") ?? "", body.Prop("variables"));
            var scan = Guid.TryParse(variables?.Str("scanId"), out var scanId) ? FinishedScan(scanId) : null;
            if (scan == null)
                return Results.Json(new { data = (object)null, errors = new[] { new { message = "Scan not found" } } });
            // Queries are told apart by a substring of their text here, so a query naming both
            // fields is taken as containerVulnerabilities. A GraphQL server instead parses and
            // validates the query and answers each root field it selects.
            if (query.Contains("containerVulnerabilities"))
            {
                var skip = variables.Prop("skip")?.GetValue<int>() ?? 0;
                var take = variables.Prop("take")?.GetValue<int>() ?? 100;
                var all = scan.Analysis.ContainerVulnerabilities;
                return Results.Json(new
                {
                    data = new
                    {
                        containerVulnerabilities = new
                        {
                            totalCount = all.Count,
                            items = all.Skip(skip).Take(take).Select(v => new { cve = v.Cve, severity = v.Severity.ToString() })
                        }
                    }
                });
            }

            return query.Contains("summary")
                ? Results.Json(new { data = new { summary = scan.Analysis.Summary() } })
                : Results.Json(new { data = (object)null, errors = new[] { new { message = "Unknown query" } } });
        });

        // Report export: made at once; its file is served from a link needing no token and from the API.
        app.MapPost("/export/requests", async (HttpRequest request) =>
        {
            var body = await ReadJson(request);
            var scan = Guid.TryParse(body.Str("scanId"), out var scanId) ? FinishedScan(scanId) : null;
            if (scan == null) return Results.NotFound();
            var parameters = body.Prop("exportParameters");
            string projectName;
            lock (gate) projectName = projects[scan.ProjectId].Name;
            var format = body.Str("fileFormat");
            var file = Reports.Create(format, scan, projectName, !parameters.Bool("excludePackages"),
                !parameters.Bool("excludeVulnerabilities"), !parameters.Bool("excludeLicenses"));
            var exportId = Guid.NewGuid();
            lock (gate) exports[exportId] = (file, file == null ? $"The stand-in cloud does not export {format}" : null);
            return Results.Json(new { exportId });
        });
        app.MapGet("/export/requests", (Guid exportId, HttpRequest request) =>
        {
            lock (gate)
            {
                if (!exports.TryGetValue(exportId, out var export)) return Results.NotFound();
                return Results.Json(new
                {
                    exportId,
                    exportStatus = export.File == null ? "Failed" : "Completed",
                    fileUrl = export.File == null ? null : $"{request.Scheme}://{request.Host}/storage/exports/{exportId}",
                    errorMessage = export.Error
                });
            }
        });
        IResult Download(Guid id)
        {
            lock (gate)
            {
                return exports.TryGetValue(id, out var export) && export.File != null
                    ? Results.Bytes(export.File, "application/octet-stream")
                    : Results.NotFound();
            }
        }
        app.MapGet("/export/requests/{id:guid}/download", Download);
        app.MapGet("/storage/exports/{id:guid}", Download);

        return app;

        Scan FinishedScan(Guid id)
        {
            lock (gate) return scans.TryGetValue(id, out var scan) && scan.Analysis != null ? scan : null;
        }
    }

    private static object ProjectJson(Project p) =>
        new { id = p.Id, name = p.Name, assignedTeams = p.AssignedTeams, tags = p.Tags };

    private static void Update(Project project, JsonNode body)
    {
        if (body.Prop("assignedTeams") is JsonArray teams) project.AssignedTeams = teams.DeepClone();
        if (body.Prop("tags") is JsonObject tags) project.Tags = tags.DeepClone();
    }

    private static async Task<JsonNode> ReadJson(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body) ?? new JsonObject();
        }
        catch (System.Text.Json.JsonException)
        {
            return new JsonObject();
        }
    }
}
