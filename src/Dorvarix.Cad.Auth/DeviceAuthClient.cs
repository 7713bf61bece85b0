/*
 * Runs a device sign-in flow over JSON POSTs to relative paths, so the HttpClient needs a base
 * address. A start request returns a device code, which is then polled until approval. A refresh
 * credential can later renew or revoke the session. Poll and refresh share one response type.
 */
using System.Net.Http.Json;

namespace Dorvarix.Cad.Auth;

public sealed class DeviceAuthClient
{
    private readonly HttpClient _httpClient;

    public DeviceAuthClient(HttpClient httpClient) => this._httpClient = httpClient;

    public async Task<DeviceStartResponse> StartAutoCadAsync(
        string hostRelease,
        string locale,
        CancellationToken cancellationToken)
    {
        // The app id, name, version and requested scopes are fixed, so only the host release and
        // locale change between calls.
        var request = new
        {
            appId = "dorvarix-autocad",
            appName = "DORVARIX for AutoCAD",
            appVersion = "1.0.0",
            platform = "autocad",
            hostRelease,
            locale,
            requestedScopes = new[] { "catalog", "project.read", "project.import" },
        };
        using var response = await _httpClient.PostAsJsonAsync("/api/v1/auth/device/start", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A body that deserializes to null becomes an InvalidOperationException with a Korean
        // empty-response message, and a failing status has already thrown.
        return await response.Content.ReadFromJsonAsync<DeviceStartResponse>(cancellationToken)
            ?? throw new InvalidOperationException("연결 코드 응답이 비어 있습니다.");
    }

    public async Task<DevicePollResponse> PollAsync(string deviceCode, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            "/api/v1/auth/device/poll",
            new { deviceCode },
            cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<DevicePollResponse>(cancellationToken)
            ?? throw new InvalidOperationException("승인 상태 응답이 비어 있습니다.");
    }

    public async Task<DevicePollResponse> RefreshAsync(
        string refreshCredential,
        CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            "/api/v1/auth/device/refresh",
            new { refreshCredential },
            cancellationToken);
        response.EnsureSuccessStatusCode();
        // Refresh returns the same response type as polling, so callers can treat a renewed
        // session like a new approval.
        return await response.Content.ReadFromJsonAsync<DevicePollResponse>(cancellationToken)
            ?? throw new InvalidOperationException("세션 갱신 응답이 비어 있습니다.");
    }

    public async Task RevokeAsync(string refreshCredential, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            "/api/v1/auth/device/revoke",
            new { refreshCredential },
            cancellationToken);
        // Only the status code is checked, and no response body is read.
        response.EnsureSuccessStatusCode();
    }
}
