using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace DorvarixService;

/// <summary>
/// Builds the stand-in service; tests start it in-process with --urls http://127.0.0.1:0.
/// </summary>
public static class ServiceApp
{
    private static readonly string[] Capabilities = ["catalog", "project.read", "project.import", "project.push"];

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrWhiteSpace(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        var data = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data");
        var state = builder.Configuration["state"] ?? Path.Combine(Path.GetTempPath(), "dorvarix-service");
        Directory.CreateDirectory(state);
        var catalog = CatalogStore.Build(Path.Combine(data, "assets"), builder.Configuration["catalog-public-key"]);
        var projects = new ProjectStore(Path.Combine(data, "projects.json"), state);
        var sessions = new SessionStore();
        var telemetryGate = new object();
        var app = builder.Build();

        app.MapPost("/api/v1/auth/device/start", (DeviceStartRequest body, HttpRequest request) =>
            body.AppId != "dorvarix-autocad"
                ? Results.BadRequest(new { error = "unknown_app" })
                : Results.Json(sessions.Start($"{request.Scheme}://{request.Host}/device")));
        app.MapPost("/api/v1/auth/device/poll", (DeviceCodeRequest body) =>
            sessions.Approve(body.DeviceCode) is { } session ? Results.Json(session.Answer()) : Results.BadRequest(new { error = "invalid_device_code" }));
        app.MapPost("/api/v1/auth/device/refresh", (RefreshRequest body) =>
            sessions.Refresh(body.RefreshCredential) is { } session ? Results.Json(session.Answer()) : Results.Unauthorized());
        app.MapPost("/api/v1/auth/device/revoke", (RefreshRequest body) =>
        {
            sessions.Revoke(body.RefreshCredential);
            return Results.NoContent();
        });

        // The licence server cannot be had: every account is answered with an unsigned refusal.
        app.MapGet("/api/v1/account/entitlements", (HttpRequest request) =>
        {
            if (!sessions.Authorized(request)) return Results.Unauthorized();
            var now = DateTimeOffset.UtcNow.ToString("O");
            var refused = new JsonObject();
            foreach (var capability in Capabilities)
                refused[capability] = new JsonObject { ["allowed"] = false, ["reason"] = "licence_server_unavailable" };
            return Results.Text(new JsonObject
            {
                ["schema"] = "dorvarix.entitlement.v1",
                ["client_id"] = "dorvarix-autocad",
                ["plan"] = new JsonObject { ["id"] = "none" },
                ["state"] = "refused",
                ["issued_at"] = now,
                ["expires_at"] = now,
                ["capabilities"] = refused,
            }.ToJsonString(), "application/json");
        });

        app.MapGet("/api/v1/cad/catalog/manifest", (HttpRequest request) =>
            sessions.Authorized(request) ? Results.Text(catalog.Manifest, "application/json") : Results.Unauthorized());
        app.MapGet("/api/v1/cad/catalog/assets/{assetId}/{version}/{file}", (HttpRequest request) =>
            !sessions.Authorized(request) ? Results.Unauthorized()
            : catalog.Files.TryGetValue(request.Path.Value!, out var file) ? Results.Bytes(file.Bytes, file.ContentType)
            : Results.NotFound());

        app.MapGet("/api/v1/cad/projects", (HttpRequest request) =>
            sessions.Authorized(request) ? Results.Json(new { items = projects.List() }) : Results.Unauthorized());
        app.MapPost("/api/v1/cad/projects/{projectId}/commits/push", async (string projectId, HttpRequest request) =>
            sessions.Authorized(request) ? await projects.PushAsync(projectId, await request.ReadFormAsync()) : Results.Unauthorized());
        app.MapGet("/api/v1/cad/projects/{projectId}/pull", (string projectId, HttpContext context) =>
            sessions.Authorized(context.Request) ? projects.Pull(projectId, context.Response) : Results.Unauthorized());
        app.MapGet("/api/v1/cad/projects/{projectId}/revisions/{revisionId}/ops-snapshot", (string projectId, string revisionId, HttpRequest request) =>
            sessions.Authorized(request) ? projects.Snapshot(projectId, revisionId) : Results.Unauthorized());

        app.MapPost("/api/v1/cad/telemetry", (JsonObject body, HttpRequest request) =>
        {
            if (!sessions.Authorized(request)) return Results.Unauthorized();
            if (body["name"] is not JsonValue) return Results.BadRequest(new { error = "event_name_missing" });
            lock (telemetryGate) File.AppendAllText(Path.Combine(state, "telemetry.jsonl"), body.ToJsonString() + "\n");
            return Results.Accepted();
        });
        return app;
    }
}

internal sealed record DeviceStartRequest(string? AppId);
internal sealed record DeviceCodeRequest(string? DeviceCode);
internal sealed record RefreshRequest(string? RefreshCredential);

internal sealed record Session(string AccessToken, string RefreshCredential, DateTimeOffset ExpiresAt)
{
    public object Answer() => new { status = "approved", accessToken = AccessToken, refreshCredential = RefreshCredential, expiresAt = ExpiresAt };
}

/// <summary>
/// Device codes are approved as soon as they are issued; each poll, refresh or revoke consumes
/// the code or credential it is given.
/// </summary>
internal sealed class SessionStore
{
    private readonly ConcurrentDictionary<string, DateTimeOffset> _deviceCodes = new();
    private readonly ConcurrentDictionary<string, Session> _byAccess = new();
    private readonly ConcurrentDictionary<string, Session> _byRefresh = new();

    public object Start(string verificationUri)
    {
        var deviceCode = Token("dvx_dc_");
        _deviceCodes[deviceCode] = DateTimeOffset.UtcNow.AddMinutes(10);
        var userCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
        return new { deviceCode, userCode = $"{userCode[..4]}-{userCode[4..]}", verificationUri, interval = 1, expiresIn = 600 };
    }

    public Session? Approve(string? deviceCode) =>
        deviceCode is not null && _deviceCodes.TryRemove(deviceCode, out var expires) && expires > DateTimeOffset.UtcNow ? Issue() : null;

    public Session? Refresh(string? refreshCredential) => Revoke(refreshCredential) ? Issue() : null;

    public bool Revoke(string? refreshCredential)
    {
        if (refreshCredential is null || !_byRefresh.TryRemove(refreshCredential, out var session)) return false;
        _byAccess.TryRemove(session.AccessToken, out _);
        return true;
    }

    public bool Authorized(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal)
            && _byAccess.TryGetValue(header["Bearer ".Length..].Trim(), out var session)
            && session.ExpiresAt > DateTimeOffset.UtcNow;
    }

    private Session Issue()
    {
        var session = new Session(Token("dvx_at_"), Token("dvx_rt_"), DateTimeOffset.UtcNow.AddHours(1));
        _byAccess[session.AccessToken] = session;
        _byRefresh[session.RefreshCredential] = session;
        return session;
    }

    private static string Token(string prefix) => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
}
