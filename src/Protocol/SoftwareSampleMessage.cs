using System.Text.Json.Serialization;

namespace Fernwartung.Shared.Protocol;

/// <summary>
/// Process list defaults to empty, so a sample with no processes still sends [].
/// </summary>
public sealed class SoftwareSampleMessage
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "software_sample";

    [JsonPropertyName("processes")]
    public List<SoftwareProcessSample> Processes { get; init; } = new();
}
