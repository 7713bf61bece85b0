/*
 * Holds the connection to the DORVARIX service named by DORVARIX_CAD_API_BASE_URL: one HTTP client
 * shared by the auth, entitlement, telemetry and catalogue clients, plus the sign-in state.
 * Sign-in must happen first, since every online call goes through EnsureAccessTokenAsync. That
 * method renews an expiring token with the refresh credential. The entitlement and the catalogue
 * fall back to local caches only when the service cannot be reached.
 */
using System.Globalization;
using Dorvarix.Cad.Auth;
using Dorvarix.Cad.Catalog;
using Dorvarix.Cad.Core;

namespace Dorvarix.AutoCAD.Host;

/// <summary>
/// The session with the DORVARIX service named by DORVARIX_CAD_API_BASE_URL: its clients, the
/// signed-in token, the entitlement snapshot and the loaded catalogue.
/// </summary>
internal sealed class DorvarixCadSession
{
    /// <summary>
    /// The last online entitlement envelope is stored here as raw text; it is the only source used
    /// when the service is unreachable.
    /// </summary>
    private static readonly string EntitlementCachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORVARIX", "CAD", "entitlement.json");
    private string? refreshCredential;
    private DateTimeOffset? expiresAt;

    internal DorvarixCadSession(Uri baseAddress, string? cacheRoot = null)
    {
        // Every client shares this HttpClient, so they all resolve requests against the same base
        // address.
        var httpClient = new HttpClient { BaseAddress = baseAddress };
        Http = httpClient;
        DeviceAuth = new DeviceAuthClient(httpClient);
        Entitlements = new EntitlementApiClient(httpClient, EntitlementApiClient.LoadBundledEntitlementPublicKey());
        Telemetry = new CadTelemetryClient(httpClient);
        Api = new CadApiClient(httpClient, CadApiClient.LoadBundledCatalogPublicKey(), cacheRoot, CadApiClient.IsBundledInternalChannel());
    }

    internal static DorvarixCadSession? Current { get; set; }

    internal HttpClient Http { get; }
    internal DeviceAuthClient DeviceAuth { get; }
    internal EntitlementApiClient Entitlements { get; }
    internal CadTelemetryClient Telemetry { get; }
    internal CadApiClient Api { get; }
    internal MemoryAccessToken AccessToken { get; } = new();
    internal EntitlementSnapshot? Entitlement { get; private set; }
    internal IReadOnlyList<AssetDefinition> Catalog { get; private set; } = [];

    internal static DorvarixCadSession? FromEnvironment() =>
        Uri.TryCreate(Environment.GetEnvironmentVariable("DORVARIX_CAD_API_BASE_URL"), UriKind.Absolute, out var address)
            ? new DorvarixCadSession(address)
            : null;

    /// <summary>Device-code sign-in: the code is reported, then polled until approved; the entitlement follows.</summary>
    internal async Task SignInAsync(Action<string> report, CancellationToken cancellationToken)
    {
        // The sign-in request passes the fixed value "2025" and the current UI culture name.
        var start = await DeviceAuth.StartAutoCadAsync("2025", CultureInfo.CurrentUICulture.Name, cancellationToken);
        report($"연결 코드 {start.UserCode} · {start.VerificationUri} 에서 승인해 주세요.");
        // The deadline comes from the lifetime the service gives for the code, counted from when
        // the start response arrived.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(start.ExpiresIn);
        while (true)
        {
            var poll = await DeviceAuth.PollAsync(start.DeviceCode, cancellationToken);
            if (poll.Status == "approved" && !string.IsNullOrWhiteSpace(poll.AccessToken))
            {
                Keep(poll);
                break;
            }

            // Any status other than approved or pending, or polling past the deadline, ends
            // sign-in with that status in the message.
            if (poll.Status != "pending" || DateTimeOffset.UtcNow > deadline)
                throw new InvalidOperationException("연결 승인을 받지 못했습니다: " + poll.Status);
            // The poll interval is at least one second even if the service returns zero or less.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, start.Interval)), cancellationToken);
        }

        // A failure to load the entitlement here propagates out of SignInAsync, although the token
        // is already kept.
        await RefreshEntitlementAsync(cancellationToken);
    }

    /// <summary>The grant is fetched online and cached; without the service only a signed offline grant from the cache counts.</summary>
    internal async Task RefreshEntitlementAsync(CancellationToken cancellationToken)
    {
        // Clearing first means a failure that is not caught below leaves no stale grant in place.
        Entitlement = null;
        try
        {
            var envelope = await Entitlements.GetAutoCadEnvelopeAsync(await EnsureAccessTokenAsync(cancellationToken), cancellationToken);
            Directory.CreateDirectory(Path.GetDirectoryName(EntitlementCachePath)!);
            await File.WriteAllTextAsync(EntitlementCachePath, envelope.Raw, cancellationToken);
            Entitlement = envelope.Snapshot;
        }
        catch (HttpRequestException) when (File.Exists(EntitlementCachePath))
        {
            Entitlement = Entitlements.ParseCachedAutoCad(await File.ReadAllTextAsync(EntitlementCachePath, cancellationToken));
        }
    }

    internal async Task SignOutAsync(CancellationToken cancellationToken)
    {
        // Revocation runs first; if it throws, the local state below is not cleared.
        if (refreshCredential is not null) await DeviceAuth.RevokeAsync(refreshCredential, cancellationToken);
        refreshCredential = null;
        expiresAt = null;
        AccessToken.Clear();
        Entitlement = null;
        Catalog = [];
    }

    /// <summary>An expired token is renewed with the refresh credential before it is used.</summary>
    internal async Task<string> EnsureAccessTokenAsync(CancellationToken cancellationToken)
    {
        if (AccessToken.Value is null) throw new InvalidOperationException("먼저 DORVARIXNET-SIGN-IN 으로 로그인해 주세요.");
        // With no expiry recorded the lifted comparison is false, so no refresh happens. Otherwise
        // the token is renewed once it is within one minute of expiring.
        if (expiresAt <= DateTimeOffset.UtcNow.AddMinutes(1) && refreshCredential is not null)
            Keep(await DeviceAuth.RefreshAsync(refreshCredential, cancellationToken));
        return AccessToken.Value;
    }

    /// <summary>Null when the entitlement allows the capability, else the refusal to show.</summary>
    internal OperationResult? Refusal(string capability)
    {
        if (AccessToken.Value is null) return new OperationResult(false, "먼저 DORVARIXNET-SIGN-IN 으로 로그인해 주세요.");
        if (Entitlement is null) return new OperationResult(false, "구독 권한을 확인하지 못했습니다.");
        // When the capability is absent, decision is null and the message falls back to the
        // entitlement state.
        return Entitlement.Capabilities.TryGetValue(capability, out var decision) && decision.Allowed
            ? null
            : new OperationResult(false, $"구독 권한이 허용하지 않는 기능입니다: {capability} · {decision?.Reason ?? Entitlement.State}");
    }

    /// <summary>The signed catalogue online, or the verified cached one when the service cannot be reached.</summary>
    internal async Task<IReadOnlyList<AssetDefinition>> LoadCatalogAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A successful load replaces Catalog. When the token is missing, the
            // InvalidOperationException is not caught and Catalog keeps its previous value.
            Catalog = await Api.LoadCatalogAsync(await EnsureAccessTokenAsync(cancellationToken), CultureInfo.CurrentUICulture.Name, cancellationToken);
        }
        catch (HttpRequestException)
        {
            Catalog = await Api.LoadCachedCatalogAsync(cancellationToken);
        }

        return Catalog;
    }

    /// <summary>Downloads and verifies the asset's package, extracts its source and fetches its preview.</summary>
    internal async Task<AssetDefinition> PrepareAssetAsync(AssetDefinition asset, CancellationToken cancellationToken)
    {
        var token = await EnsureAccessTokenAsync(cancellationToken);
        // The asset record is copied with both local paths filled; the source is fetched before
        // the preview.
        return asset with
        {
            LocalSourcePath = await Api.EnsureAssetSourceAsync(asset, token, cancellationToken),
            LocalPreviewPath = await Api.EnsureAssetPreviewAsync(asset, token, cancellationToken)
        };
    }

    private void Keep(DevicePollResponse answer)
    {
        // A response without an access token throws before any field changes, so the previous
        // credentials stay intact.
        AccessToken.Set(answer.AccessToken ?? throw new InvalidDataException("세션 토큰이 비어 있습니다."));
        refreshCredential = answer.RefreshCredential;
        expiresAt = answer.ExpiresAt;
    }
}
