using System.Text.Json.Serialization;
using Dorvarix.Cad.Core;

namespace Dorvarix.Cad.Auth;

/// <summary>Parsed grant together with the raw text it came from, for the offline cache.</summary>
public sealed record EntitlementEnvelope(EntitlementSnapshot Snapshot, string Raw);

/// <summary>Wire form of the entitlement reply; signature fields are read by the verifier.</summary>
internal sealed record EntitlementResponse(
    [property: JsonPropertyName("schema")] string Schema,
    [property: JsonPropertyName("client_id")] string ClientId,
    [property: JsonPropertyName("plan")] EntitlementPlan Plan,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("issued_at")] string IssuedAt,
    [property: JsonPropertyName("expires_at")] string ExpiresAt,
    [property: JsonPropertyName("offline_until")] string? OfflineUntil,
    [property: JsonPropertyName("capabilities")] IReadOnlyDictionary<string, EntitlementCapability> Capabilities);

internal sealed record EntitlementPlan([property: JsonPropertyName("id")] string Id);

internal sealed record EntitlementCapability(
    [property: JsonPropertyName("allowed")] bool Allowed,
    [property: JsonPropertyName("reason")] string? Reason = null);
