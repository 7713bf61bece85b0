/*
 * Fetches the AutoCAD client's entitlement JSON from the account API with a bearer token and turns
 * it into an EntitlementSnapshot, keeping the raw text beside it so the response can be stored and
 * parsed again later. Live and cached responses go through the same parser. A response with an
 * offline-until time must pass signature verification against a PEM public key, must not be
 * expired, and must not be issued more than five minutes after the local clock. Cached text with
 * no such offline grant is rejected outright.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Dorvarix.Cad.Core;

namespace Dorvarix.Cad.Auth;

public sealed class EntitlementApiClient
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// When this is null or blank, any response that carries an offline grant fails with a
    /// missing-key error.
    /// </summary>
    private readonly string? _entitlementPublicKeyPem;

    public EntitlementApiClient(HttpClient httpClient, string? entitlementPublicKeyPem = null)
    {
        _httpClient = httpClient;
        _entitlementPublicKeyPem = entitlementPublicKeyPem;
    }

    public async Task<EntitlementSnapshot> GetAutoCadAsync(
        string accessToken,
        CancellationToken cancellationToken)
    {
        var envelope = await GetAutoCadEnvelopeAsync(accessToken, cancellationToken);
        // This drops the raw text, so callers that want to cache the response need the envelope
        // method instead.
        return envelope.Snapshot;
    }

    public async Task<EntitlementEnvelope> GetAutoCadEnvelopeAsync(
        string accessToken,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            "/api/v1/account/entitlements?client=dorvarix-autocad");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // A non-success status throws HttpRequestException before any parsing happens.
        response.EnsureSuccessStatusCode();
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        // The exact response text is kept so that a later ParseCachedAutoCad call can verify its
        // signature again.
        return new EntitlementEnvelope(ParseAutoCad(raw), raw);
    }

    /// <summary>
    /// Cached text must carry an offline grant, and an otherwise valid online-only response is
    /// rejected here.
    /// </summary>
    public EntitlementSnapshot ParseCachedAutoCad(string raw) => ParseAutoCad(raw, fromCache: true);

    private EntitlementSnapshot ParseAutoCad(string raw, bool fromCache = false)
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        var payload = JsonSerializer.Deserialize<EntitlementResponse>(raw, options)
                      ?? throw new InvalidOperationException("구독 권한 응답이 비어 있습니다.");
        // Both values are compared exactly and case-sensitively, so a response meant for another
        // client or schema version fails before any other check.
        if (payload.Schema != "dorvarix.entitlement.v1"
            || payload.ClientId != "dorvarix-autocad")
            throw new InvalidDataException("구독 권한 응답의 제품 계약이 일치하지 않습니다.");
        // A blank or missing value marks an online-only response. Any other value is parsed with
        // the invariant culture and throws FormatException if it is malformed.
        var offlineUntil = string.IsNullOrWhiteSpace(payload.OfflineUntil)
            ? (DateTimeOffset?)null
            : DateTimeOffset.Parse(payload.OfflineUntil,
                System.Globalization.CultureInfo.InvariantCulture);
        if (fromCache && offlineUntil is null)
            throw new InvalidDataException(
                "오프라인 구독 권한 서명을 확인하지 못했습니다: entitlement_offline_grant_missing");
        // The signature is checked only for responses with an offline grant, so live online-only
        // responses skip verification.
        if (offlineUntil is not null)
        {
            if (string.IsNullOrWhiteSpace(_entitlementPublicKeyPem))
                throw new InvalidDataException(
                    "오프라인 구독 권한 서명을 확인하지 못했습니다: entitlement_public_key_missing");
            if (!EntitlementSignatureVerifier.Verify(
                raw, _entitlementPublicKeyPem, out var signatureError))
                throw new InvalidDataException(
                    $"오프라인 구독 권한 서명을 확인하지 못했습니다: {signatureError}");
            if (offlineUntil <= DateTimeOffset.UtcNow)
                throw new InvalidDataException("오프라인 구독 권한이 만료되었습니다.");
            // This is a clock-rollback check. For example, if the response was issued at 12:00
            // UTC, a local clock of 11:56 passes and a clock of 11:54 throws.
            var issuedAt = DateTimeOffset.Parse(
                payload.IssuedAt, System.Globalization.CultureInfo.InvariantCulture);
            if (DateTimeOffset.UtcNow < issuedAt.AddMinutes(-5))
                throw new InvalidDataException(
                    "시스템 시간이 마지막 서버 발급 시점보다 이전입니다. 시간 설정을 확인해 주세요.");
        }
        var decisions = payload.Capabilities.ToDictionary(
            pair => pair.Key,
            pair => new CapabilityDecision(pair.Value.Allowed, pair.Value.Reason),
            StringComparer.Ordinal);
        return new EntitlementSnapshot(
            payload.Plan.Id,
            payload.State,
            DateTimeOffset.Parse(payload.ExpiresAt, System.Globalization.CultureInfo.InvariantCulture),
            offlineUntil,
            decisions);
    }

    /// <summary>
    /// The key path is resolved from the assembly location. For example, an assembly in
    /// /app/bin/net8 resolves to /app/Resources/signing/entitlement-public.pem. It returns null
    /// when the location is empty, as in single-file bundles, or when the file is absent.
    /// </summary>
    public static string? LoadBundledEntitlementPublicKey()
    {
        var assemblyDirectory = Path.GetDirectoryName(
            typeof(EntitlementApiClient).Assembly.Location);
        if (string.IsNullOrWhiteSpace(assemblyDirectory)) return null;
        var relativePath = Path.GetFullPath(Path.Combine(
            assemblyDirectory, "..", "..", "Resources", "signing",
            "entitlement-public.pem"));
        return File.Exists(relativePath) ? File.ReadAllText(relativePath) : null;
    }
}
