/*
 * Describes a software_sample message listing processes, each with a required name, a pid and
 * optional CPU and memory readings.
 */
using System.Text.Json.Serialization;

namespace Fernwartung.Shared.Protocol;

public sealed class SoftwareSampleMessage
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "software_sample";

    [JsonPropertyName("processes")]
    public List<SoftwareProcessSample> Processes { get; init; } = new();
}

public sealed class SoftwareProcessSample
{
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// Not nullable, so a missing pid deserializes as 0.
    /// </summary>
    [JsonPropertyName("pid")]
    public int Pid { get; init; }

    [JsonPropertyName("cpu_percent")]
    public double? CpuPercent { get; init; }

    [JsonPropertyName("memory_bytes")]
    public long? MemoryBytes { get; init; }
}
