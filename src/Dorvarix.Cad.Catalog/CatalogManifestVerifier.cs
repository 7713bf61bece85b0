/*
 * Runs four separate checks on a catalogue manifest given as raw JSON text: the asset digest, the
 * internal online-only marker, the signature and the validity window. Each check parses the text
 * again. All but the distribution check report a short failure code through an out parameter and
 * return true only when that code is null. A parse error or a missing property is caught and
 * becomes a failure code instead of an exception. The digest and the signature both use the bytes
 * from EntitlementSignatureVerifier.CanonicalPayloadBytes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Dorvarix.Cad.Auth;

namespace Dorvarix.Cad.Catalog;

/// <summary>
/// Checks a catalogue manifest the way grants are checked: "digest" is the SHA-256 of the
/// canonical asset list, and the ECDSA P-256/SHA-256 signature covers the canonical manifest
/// without its signature fields.
/// </summary>
public static class CatalogManifestVerifier
{
    /// <summary>
    /// Bad JSON, a missing digest or assets property, or a non-string digest all end in the catch
    /// as catalog_digest_missing. A JSON null digest is read as empty, so it gives
    /// catalog_digest_mismatch.
    /// </summary>
    public static bool VerifyDigest(string raw, out string? failure)
    {
        try
        {
            using var document = JsonDocument.Parse(raw);
            var digest = document.RootElement.GetProperty("digest").GetString() ?? "";
            var assets = EntitlementSignatureVerifier.CanonicalPayloadBytes(document.RootElement.GetProperty("assets").GetRawText());
            // The expected text is "sha256:" followed by lowercase hex, and the comparison is
            // ordinal, so a manifest holding uppercase hex gives catalog_digest_mismatch.
            var actual = "sha256:" + Convert.ToHexString(SHA256.HashData(assets)).ToLowerInvariant();
            failure = string.Equals(digest, actual, StringComparison.Ordinal) ? null : "catalog_digest_mismatch";
        }
        catch { failure = "catalog_digest_missing"; }
        return failure is null;
    }

    /// <summary>
    /// Returns true only when distribution is a string equal to internal_online_only. A missing
    /// field, another JSON type or unparsable text gives false, with no failure code.
    /// </summary>
    public static bool IsInternalOnlineOnlyCatalog(string raw)
    {
        try
        {
            using var document = JsonDocument.Parse(raw);
            return document.RootElement.TryGetProperty("distribution", out var distribution)
                && distribution.ValueKind == JsonValueKind.String
                && distribution.GetString() == "internal_online_only";
        }
        catch { return false; }
    }

    public static bool VerifySignature(string raw, string publicKeyPem, out string? failure)
    {
        try
        {
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            // A missing signature property throws and is reported as catalog_signature_invalid. A
            // null or blank signature, a state other than signed, or another algorithm gives
            // catalog_signature_missing_or_unsupported.
            var signature = root.GetProperty("signature").GetString();
            if (root.GetProperty("signature_state").GetString() != "signed"
                || root.GetProperty("signature_algorithm").GetString() != "ECDSA_P256_SHA256"
                || string.IsNullOrWhiteSpace(signature))
            {
                failure = "catalog_signature_missing_or_unsupported";
                return false;
            }
            using var ecdsa = ECDsa.Create();
            // A PEM that cannot be imported also reaches the catch as catalog_signature_invalid.
            // Only a key that loads but is not 256 bits gets its own code.
            ecdsa.ImportFromPem(publicKeyPem);
            if (ecdsa.KeySize != 256)
            {
                failure = "catalog_public_key_not_p256";
                return false;
            }
            // The signature is checked over CanonicalPayloadBytes of the full raw text. Malformed
            // base64 throws, and the catch reports it as catalog_signature_invalid.
            var verified = ecdsa.VerifyData(EntitlementSignatureVerifier.CanonicalPayloadBytes(raw),
                Convert.FromBase64String(signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            failure = verified ? null : "catalog_signature_invalid";
            return verified;
        }
        catch
        {
            failure = "catalog_signature_invalid";
            return false;
        }
    }

    /// <summary>
    /// The manifest is valid from valid_from (inclusive) until valid_until (exclusive).
    /// </summary>
    public static bool VerifyValidityWindow(string raw, DateTimeOffset now, out string? failure)
    {
        try
        {
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            // A date written without an offset is parsed as local time. Missing, null or
            // unparsable dates give catalog_validity_missing.
            var from = DateTimeOffset.Parse(root.GetProperty("valid_from").GetString()!, CultureInfo.InvariantCulture);
            var until = DateTimeOffset.Parse(root.GetProperty("valid_until").GetString()!, CultureInfo.InvariantCulture);
            // The not-yet-valid test runs first. So if valid_until comes before valid_from, a time
            // before from reports catalog_not_yet_valid and any later time reports
            // catalog_expired.
            failure = now < from ? "catalog_not_yet_valid" : now >= until ? "catalog_expired" : null;
        }
        catch { failure = "catalog_validity_missing"; }
        return failure is null;
    }
}
