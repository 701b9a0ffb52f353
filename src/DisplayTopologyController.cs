/*
 * Reads and switches the Windows display topology through the user32 display-configuration API.
 * GetCurrentTopology asks for buffer sizes, allocates unmanaged buffers and queries the current
 * database, returning the reported topology id or 0 on any failure. TryApply accepts only one of
 * the four topology constants and hands it to SetDisplayConfig without path or mode arrays.
 * Describe supplies the German labels used in TryApply's log messages. No state is kept between
 * calls.
 */
using System.Runtime.InteropServices;

namespace Fernwartung.Shared;

/// <summary>
/// Schaltet die Windows-Anzeige-Anordnung (Projektions-Modus - dasselbe wie Win+P,
/// nur nicht am Panel). Nutzt die DLL User32.
/// </summary>
public static class DisplayTopologyController
{
    /// <summary>Interne Anzeige - Modus Nur am PC.</summary>
    public const uint TopologyInternal = 1;

    /// <summary>Gespiegelt - Modus Duplizieren.</summary>
    public const uint TopologyClone = 2;

    /// <summary>Erweitert - Modus Erweitern.</summary>
    public const uint TopologyExtend = 4;

    /// <summary>Externe Anzeige - Modus Nur am zweiten Bildschirm.</summary>
    public const uint TopologyExternal = 8;

    /// <summary>
    /// Bytes reserved per path element and per mode element when sizing the unmanaged buffers.
    /// </summary>
    private const int PathInfoSize = 72;
    private const int ModeInfoSize = 64;
    /// <summary>
    /// Only this query flag makes QueryDisplayConfig fill in the current topology id.
    /// </summary>
    private const uint QDC_DATABASE_CURRENT = 0x00000004;
    private const uint SDC_APPLY = 0x00000080;

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(
        uint flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(
        uint flags,
        ref uint numPathArrayElements, nint pathArray,
        ref uint numModeInfoArrayElements, nint modeInfoArray,
        ref uint currentTopologyId);

    [DllImport("user32.dll")]
    private static extern int SetDisplayConfig(
        uint numPathArrayElements, nint pathArray,
        uint numModeInfoArrayElements, nint modeInfoArray,
        uint flags);

    /// <summary>Aktuell aktive Anzeige-Anordnung (0 wenn nicht abfragbar).</summary>
    public static uint GetCurrentTopology()
    {
        try
        {
            if (GetDisplayConfigBufferSizes(QDC_DATABASE_CURRENT, out var pathCount,
                    out var modeCount) != 0)
            {
                return 0;
            }
            // Math.Max keeps each allocation at least one element, so a count of 0 still yields 72
            // and 64 bytes instead of an empty block.
            var pathBuf = Marshal.AllocHGlobal(PathInfoSize * (int)Math.Max(pathCount, 1));
            var modeBuf = Marshal.AllocHGlobal(ModeInfoSize * (int)Math.Max(modeCount, 1));
            try
            {
                uint topology = 0;
                // Both counts are passed by ref and may be updated. Any non-zero status, such as
                // the configuration changing since the size call, gives 0.
                return QueryDisplayConfig(QDC_DATABASE_CURRENT, ref pathCount, pathBuf,
                    ref modeCount, modeBuf, ref topology) == 0 ? topology : 0;
            }
            finally
            {
                // The buffers are freed whether the query succeeds, fails or throws.
                Marshal.FreeHGlobal(pathBuf);
                Marshal.FreeHGlobal(modeBuf);
            }
        }
        catch
        {
            // Exceptions, including a failed user32 load, are reported as 0 like any other
            // failure.
            return 0;
        }
    }

    /// <summary>
    /// Stellt die Anzeige-Anordnung ein (sofort, ohne Speichern).
    /// </summary>
    public static bool TryApply(uint topology, Action<string>? log = null)
    {
        // Combined flags such as 6 (Clone | Extend) are rejected before any native call.
        if (topology != TopologyInternal && topology != TopologyClone
            && topology != TopologyExtend && topology != TopologyExternal)
        {
            return false;
        }
        try
        {
            // With zero counts and null pointers, SetDisplayConfig takes the topology flag instead
            // of explicit paths.
            var result = SetDisplayConfig(0, nint.Zero, 0, nint.Zero, topology | SDC_APPLY);
            if (result != 0)
            {
                // The non-zero native status code goes into the log text.
                log?.Invoke($"Bildschirm-Anordnung {Describe(topology)} konnte nicht gesetzt werden (Code {result}).");
                return false;
            }
            log?.Invoke("Bildschirm-Anordnung auf " + Describe(topology) + " gestellt.");
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions are logged with their message and reported as false instead of being
            // rethrown.
            log?.Invoke("Bildschirm-Anordnung " + Describe(topology) + " fehlgeschlagen - " + ex.Message);
            return false;
        }
    }

    /// <summary>Anzeigename der Anordnung.</summary>
    public static string Describe(uint topology) => topology switch
    {
        TopologyInternal => "nur interner Bildschirm",
        TopologyClone => "duplizieren",
        TopologyExtend => "erweitern",
        TopologyExternal => "nur zweiter Bildschirm",
        _ => $"unbekannt ({topology})",
    };
}
