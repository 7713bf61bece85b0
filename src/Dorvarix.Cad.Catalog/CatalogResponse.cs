/*
 * Top-level catalog payload: a schema string plus the asset list, each entry deserialized as a
 * CatalogAsset.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dorvarix.Cad.Catalog;

internal sealed record CatalogResponse(
    [property: JsonPropertyName("schema")] string Schema,
    [property: JsonPropertyName("assets")] IReadOnlyList<CatalogAsset> Assets);
