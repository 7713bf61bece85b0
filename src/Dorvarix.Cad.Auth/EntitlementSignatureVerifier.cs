/*
 * Verifies an ECDSA P-256/SHA-256 signature over an entitlement JSON document. The signed bytes
 * are rebuilt from the parsed tree instead of being taken from the text. Properties are sorted
 * ordinally at every depth, the four envelope fields are dropped at the root only, and the output
 * is compact with relaxed escaping, so the issuer must produce this same canonical form. Parse,
 * key-import and decode failures all come back as an invalid signature instead of an exception.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Dorvarix.Cad.Auth;

public static class EntitlementSignatureVerifier
{
    /// <summary>
    /// These fields are removed only at the root, so a nested property with one of these names is
    /// still part of the signed bytes.
    /// </summary>
    private static readonly HashSet<string> EnvelopeFields = new(StringComparer.Ordinal)
    {
        "signature", "key_id", "signature_algorithm", "signature_state",
    };

    public static bool Verify(string json, string publicKeyPem, out string? error)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A missing property throws KeyNotFoundException, and a non-string value makes
            // GetString throw. The catch below turns both into an invalid result.
            var signature = root.GetProperty("signature").GetString();
            var algorithm = root.GetProperty("signature_algorithm").GetString();
            var state = root.GetProperty("signature_state").GetString();
            if (state != "signed" || algorithm != "ECDSA_P256_SHA256" || string.IsNullOrWhiteSpace(signature))
            {
                error = "entitlement_signature_missing_or_unsupported";
                return false;
            }
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            // This rejects P-384 and P-521 keys that would otherwise import from the PEM without
            // error.
            if (ecdsa.KeySize != 256)
            {
                error = "entitlement_public_key_not_p256";
                return false;
            }
            var bytes = CanonicalPayloadBytes(root);
            // The signature is expected in DER sequence form, not as fixed-length r and s
            // concatenated together.
            var verified = ecdsa.VerifyData(
                bytes,
                Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
            error = verified ? null : "entitlement_signature_invalid";
            return verified;
        }
        catch
        {
            error = "entitlement_signature_invalid";
            return false;
        }
    }

    /// <summary>
    /// Returns exactly the bytes that Verify checks, with the envelope fields already removed.
    /// </summary>
    public static byte[] CanonicalPayloadBytes(string json)
    {
        using var document = JsonDocument.Parse(json);
        return CanonicalPayloadBytes(document.RootElement);
    }

    private static byte[] CanonicalPayloadBytes(JsonElement root)
    {
        using var stream = new MemoryStream();
        // The writer must be disposed, which flushes it, before ToArray. Otherwise buffered output
        // would be missing from the array.
        using (var writer = new Utf8JsonWriter(
            stream,
            new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            WriteCanonical(writer, root, skipEnvelope: true);
        return stream.ToArray();
    }

    private static void WriteCanonical(
        Utf8JsonWriter writer,
        JsonElement element,
        bool skipEnvelope = false)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                // The ordinal sort puts uppercase first, so "Zeta" comes before "alpha". OrderBy
                // is stable, so duplicate names keep their source order.
                foreach (var property in element.EnumerateObject().OrderBy(
                    property => property.Name,
                    StringComparer.Ordinal))
                {
                    if (skipEnvelope && EnvelopeFields.Contains(property.Name)) continue;
                    writer.WritePropertyName(property.Name);
                    // Nested values recurse without skipEnvelope.
                    WriteCanonical(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                // Array order is preserved, not sorted.
                foreach (var item in element.EnumerateArray())
                    WriteCanonical(writer, item);
                writer.WriteEndArray();
                break;
            case JsonValueKind.String:
                writer.WriteStringValue(element.GetString());
                break;
            case JsonValueKind.Number:
                // Numbers are copied verbatim without normalization, so 1.0 and 1 produce
                // different bytes.
                writer.WriteRawValue(element.GetRawText(), skipInputValidation: true);
                break;
            case JsonValueKind.True:
                writer.WriteBooleanValue(true);
                break;
            case JsonValueKind.False:
                writer.WriteBooleanValue(false);
                break;
            case JsonValueKind.Null:
                writer.WriteNullValue();
                break;
            default:
                // This is reached only for Undefined, which a parsed document does not normally
                // contain.
                throw new InvalidDataException("unsupported entitlement json value");
        }
    }
}
