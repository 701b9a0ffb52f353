/*
 * Describes a hello message that identifies a device by a required uid, with optional credentials,
 * host details, registration flags, client version and network addresses. Type and Role have
 * defaults, so callers set them only to send other values.
 */
using System.Text.Json.Serialization;

namespace Fernwartung.Shared.Protocol;

public sealed class HelloMessage
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "hello";

    [JsonPropertyName("role")]
    public string Role { get; init; } = "device";

    [JsonPropertyName("device_uid")]
    public required string DeviceUid { get; init; }

    /// <summary>
    /// Token and DeviceSecret are both optional here, so a message carrying neither still
    /// serializes.
    /// </summary>
    [JsonPropertyName("token")]
    public string? Token { get; init; }

    [JsonPropertyName("device_secret")]
    public string? DeviceSecret { get; init; }

    [JsonPropertyName("hostname")]
    public string? Hostname { get; init; }

    [JsonPropertyName("os_version")]
    public string? OsVersion { get; init; }

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    [JsonPropertyName("self_register")]
    public bool? SelfRegister { get; init; }

    [JsonPropertyName("ephemeral")]
    public bool? Ephemeral { get; init; }

    [JsonPropertyName("support_code")]
    public string? SupportCode { get; init; }

    [JsonPropertyName("client_version")]
    public int? ClientVersion { get; init; }

    [JsonPropertyName("mac_address")]
    public string? MacAddress { get; init; }

    /// <summary>
    /// Has no default, unlike the sample lists, so it stays null unless assigned.
    /// </summary>
    [JsonPropertyName("local_ips")]
    public List<string>? LocalIps { get; init; }
}
