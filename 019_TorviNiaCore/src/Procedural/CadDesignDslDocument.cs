/*
 * Immutable record that pairs a format name and integer version with unparsed JSON source content.
 */
namespace TorviNia.Core.Procedural;

public sealed record CadDesignDslDocument(string Format, int Version, System.Text.Json.JsonElement Source);
