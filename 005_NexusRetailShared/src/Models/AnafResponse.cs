/*
 * Holds a parsed reply whose JSON keys are mapped onto properties by name attributes, and can also
 * be serialized in binary form with MemoryPack.
 */
using MemoryPack;
using System.Text.Json.Serialization;

namespace Nexus.Retail.Shared.Models;

[MemoryPackable]
public partial class AnafResponse
{
    /// <summary>
    /// The JSON key is "cod", not "code".
    /// </summary>
    [JsonPropertyName("cod")]
    public int Code { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("found")]
    public List<AnafResponseData> Found { get; set; }

    /// <summary>
    /// Entries under notFound are kept as untyped objects, so their shape is never checked.
    /// </summary>
    [JsonPropertyName("notFound")]
    public List<object> NotFound { get; set; }
}
