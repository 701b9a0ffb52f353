/*
 * Describes the reply to a system information request: host and OS details, processor and memory
 * totals, and lists of sessions, local groups, disks, IP addresses and processes, each list
 * starting empty. RequestId is required, so every reply must carry the request id it answers. The
 * nested types below each describe one entry of those lists, and their required fields must be set
 * when they are built.
 */
using System.Text.Json.Serialization;

namespace Fernwartung.Shared.Protocol;

public sealed class SystemInfoResponseMessage
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "system_info_response";

    [JsonPropertyName("request_id")]
    public required string RequestId { get; init; }

    [JsonPropertyName("hostname")]
    public string? Hostname { get; init; }

    [JsonPropertyName("os_name")]
    public string? OsName { get; init; }

    [JsonPropertyName("os_build")]
    public string? OsBuild { get; init; }

    [JsonPropertyName("domain")]
    public string? Domain { get; init; }

    [JsonPropertyName("cpu_name")]
    public string? CpuName { get; init; }

    [JsonPropertyName("serial_number")]
    public string? SerialNumber { get; init; }

    [JsonPropertyName("sessions")]
    public List<SystemInfoSession> Sessions { get; init; } = new();

    [JsonPropertyName("local_groups")]
    public List<string> LocalGroups { get; init; } = new();

    [JsonPropertyName("disks")]
    public List<SystemInfoDisk> Disks { get; init; } = new();

    [JsonPropertyName("ip_addresses")]
    public List<SystemInfoIp> IpAddresses { get; init; } = new();

    [JsonPropertyName("processes")]
    public List<SystemInfoProcess> Processes { get; init; } = new();

    /// <summary>
    /// This and the two RAM totals are plain values, so an unset one is sent as 0 rather than null.
    /// </summary>
    [JsonPropertyName("logical_processors")]
    public int LogicalProcessors { get; init; }

    /// <summary>
    /// Memory here is counted in megabytes, while SystemInfoDisk sizes are counted in bytes.
    /// </summary>
    [JsonPropertyName("total_ram_mb")]
    public long TotalRamMb { get; init; }

    [JsonPropertyName("available_ram_mb")]
    public long AvailableRamMb { get; init; }

    /// <summary>
    /// Nullable booleans give a third state, null, besides true and false.
    /// </summary>
    [JsonPropertyName("windows_key_present")]
    public bool? WindowsKeyPresent { get; init; }

    [JsonPropertyName("confirm_connections_enabled")]
    public bool? ConfirmConnectionsEnabled { get; init; }

}

public sealed class SystemInfoIp
{
    [JsonPropertyName("interface")]
    public required string Interface { get; init; }

    [JsonPropertyName("address")]
    public required string Address { get; init; }
}

public sealed class SystemInfoSession
{
    [JsonPropertyName("user_name")]
    public required string UserName { get; init; }

    [JsonPropertyName("session_id")]
    public int SessionId { get; init; }

    [JsonPropertyName("state")]
    public string? State { get; init; }
}

public sealed class SystemInfoDisk
{
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("total_bytes")]
    public long? TotalBytes { get; init; }

    [JsonPropertyName("free_bytes")]
    public long? FreeBytes { get; init; }
}

public sealed class SystemInfoProcess
{
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("pid")]
    public int Pid { get; init; }

    /// <summary>
    /// Megabytes, unlike SoftwareProcessSample.MemoryBytes, which counts bytes.
    /// </summary>
    [JsonPropertyName("memory_mb")]
    public long? MemoryMb { get; init; }
}
