/*
 * Pairs a preview URL with its digest, bound from the url and digest keys.
 */
using System.Text.Json.Serialization;

namespace Dorvarix.Cad.Catalog;

internal sealed record CatalogPreview(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("digest")] string Digest);
