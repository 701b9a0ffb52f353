/*
 * Defines the JSON shape of a hardware sample: machine-wide CPU, memory and network readings, plus
 * lists of per-disk and per-volume entries. System.Text.Json maps each property to the name in its
 * attribute, so renaming a C# property leaves the wire format unchanged, while editing an
 * attribute string changes it. Nullable numbers let a sample carry null for a reading it lacks.
 */
using System.Text.Json.Serialization;

namespace Fernwartung.Shared.Protocol;

public sealed class HardwareSampleMessage
{
    /// <summary>
    /// Defaults to hardware_sample; because it is init-only, an object initializer can still
    /// replace it.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; init; } = "hardware_sample";

    /// <summary>
    /// Required, so every construction must set it; the timestamp travels as a string, and its
    /// format is not checked here.
    /// </summary>
    [JsonPropertyName("sampled_at_utc")]
    public required string SampledAtUtc { get; init; }

    [JsonPropertyName("cpu_temp_celsius")]
    public double? CpuTempCelsius { get; init; }

    [JsonPropertyName("cpu_load_percent")]
    public double? CpuLoadPercent { get; init; }

    [JsonPropertyName("ram_used_percent")]
    public double? RamUsedPercent { get; init; }

    /// <summary>
    /// Both lists start empty, so a freshly built sample never holds a null list unless one is
    /// assigned.
    /// </summary>
    [JsonPropertyName("disks")]
    public List<HardwareDiskSample> Disks { get; init; } = new();

    [JsonPropertyName("volumes")]
    public List<HardwareVolumeSample> Volumes { get; init; } = new();

    [JsonPropertyName("net_bytes_sent")]
    public long? NetBytesSent { get; init; }

    [JsonPropertyName("net_bytes_received")]
    public long? NetBytesReceived { get; init; }
}

public sealed class HardwareDiskSample
{
    [JsonPropertyName("disk_identifier")]
    public required string DiskIdentifier { get; init; }

    [JsonPropertyName("model")]
    public string? Model { get; init; }

    [JsonPropertyName("serial")]
    public string? Serial { get; init; }

    [JsonPropertyName("smart_overall")]
    public required string SmartOverall { get; init; }

    [JsonPropertyName("temperature_celsius")]
    public double? TemperatureCelsius { get; init; }

    [JsonPropertyName("power_on_hours")]
    public int? PowerOnHours { get; init; }

    [JsonPropertyName("reallocated_sectors")]
    public int? ReallocatedSectors { get; init; }

    [JsonPropertyName("pending_sectors")]
    public int? PendingSectors { get; init; }

    /// <summary>
    /// A string property, so any JSON it holds is written as an escaped string value, not as a
    /// nested object.
    /// </summary>
    [JsonPropertyName("raw_attributes_json")]
    public string? RawAttributesJson { get; init; }
}

public sealed class HardwareVolumeSample
{
    [JsonPropertyName("volume_identifier")]
    public required string VolumeIdentifier { get; init; }

    [JsonPropertyName("total_bytes")]
    public long? TotalBytes { get; init; }

    [JsonPropertyName("free_bytes")]
    public long? FreeBytes { get; init; }
}
