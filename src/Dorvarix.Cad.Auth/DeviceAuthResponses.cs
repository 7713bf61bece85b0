namespace Dorvarix.Cad.Auth;

/// <summary>
/// Connection code to show the user, and the device code to poll with every Interval seconds.
/// </summary>
public sealed record DeviceStartResponse(string DeviceCode, string UserCode, string VerificationUri, int Interval, int ExpiresIn);

/// <summary>
/// Status is "pending" until approval; an approved answer carries the tokens.
/// </summary>
public sealed record DevicePollResponse(string Status, string? AccessToken, string? RefreshCredential, DateTimeOffset? ExpiresAt);
