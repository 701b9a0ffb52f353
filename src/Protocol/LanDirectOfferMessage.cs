/*
 * Describes a lan_direct_offer message with a required token, an optional viewer id and a
 * lifetime.
 */
using System.Text.Json.Serialization;

namespace Fernwartung.Shared.Protocol;

public sealed class LanDirectOfferMessage
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "lan_direct_offer";

    [JsonPropertyName("token")]
    public required string Token { get; init; }

    [JsonPropertyName("viewer_id")]
    public string? ViewerId { get; init; }

    /// <summary>
    /// Plain int, so an unset lifetime goes out as 0.
    /// </summary>
    [JsonPropertyName("expires_in_ms")]
    public int ExpiresInMs { get; init; }
}
