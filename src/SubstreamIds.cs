namespace Fernwartung.Shared;

/// <summary>
/// Erstes Byte jedes Binaer-Frames ueber das Relay: der Teilstrom, zu dem der Frame gehoert.
/// </summary>
public static class SubstreamIds
{
    /// <summary>Datei-Uebertragung; das zweite Byte ist ein <see cref="FileChunkSubtypes"/>-Wert.</summary>
    public const byte FileChunk = 0x03;
}
