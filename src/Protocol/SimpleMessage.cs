using System.Text.Json.Serialization;

namespace Fernwartung.Shared.Protocol;

/// <summary>
/// Nachricht nur mit <c>type</c>.
/// </summary>
public sealed class SimpleMessage
{
    /// <summary>
    /// Required because a message with only a type has no useful default.
    /// </summary>
    [JsonPropertyName("type")]
    public required string Type { get; init; }
}
