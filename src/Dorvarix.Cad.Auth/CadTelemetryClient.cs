/*
 * Sends a single telemetry event per call as a JSON POST with a bearer access token, and throws if
 * the server returns a non-success status.
 */
using System.Net.Http.Json;
using Dorvarix.Cad.Core;

namespace Dorvarix.Cad.Auth;

public sealed class CadTelemetryClient
{
    private readonly HttpClient _httpClient;

    public CadTelemetryClient(HttpClient httpClient) => this._httpClient = httpClient;

    public async Task SendAsync(string accessToken, PrivacySafeTelemetryEvent value, string resultRef, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/cad/telemetry");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        // Every call creates a new client event id from an N-format GUID, even for the same event.
        // The timestamp uses round-trip format, and consent is always sent as true.
        request.Content = JsonContent.Create(new
        {
            clientEventId = $"cad_evt_{Guid.NewGuid():N}",
            name = value.Name,
            occurredAt = value.OccurredAt.ToString("O"),
            resultRef,
            fields = value.Fields,
            consent = true,
        });
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }
}
