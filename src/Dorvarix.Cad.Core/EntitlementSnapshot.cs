namespace Dorvarix.Cad.Core;

/// <summary>
/// The account's grant for this add-in; OfflineUntil is set only for a signed offline grant.
/// </summary>
public sealed record EntitlementSnapshot(
    string PlanId,
    string State,
    DateTimeOffset ExpiresAt,
    DateTimeOffset? OfflineUntil,
    IReadOnlyDictionary<string, CapabilityDecision> Capabilities);

public sealed record CapabilityDecision(bool Allowed, string? Reason);

/// <summary>
/// A usage event whose fields carry no drawing content or personal data.
/// </summary>
public sealed record PrivacySafeTelemetryEvent(string Name, DateTimeOffset OccurredAt, IReadOnlyDictionary<string, string> Fields);
