using System.Runtime.InteropServices;

namespace Fernwartung.Shared;

/// <summary>
/// Bindet Anzeigeadapter an den Windows-Desktop an oder haengt sie ab (wie in den
/// Anzeigeeinstellungen). Nutzt die DLL User32.
/// </summary>
public static class DisplayResolutionController
{
    private const uint DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 0x00000001;
    private const uint DISPLAY_DEVICE_PRIMARY_DEVICE = 0x00000004;
    private const int ENUM_CURRENT_SETTINGS = -1;
    private const int ENUM_REGISTRY_SETTINGS = -2;
    private const uint DM_POSITION = 0x00000020;
    private const uint DM_PELSWIDTH = 0x00080000;
    private const uint DM_PELSHEIGHT = 0x00100000;
    private const uint CDS_UPDATEREGISTRY = 0x00000001;
    private const uint CDS_NORESET = 0x10000000;
    private const int DISP_CHANGE_SUCCESSFUL = 0;

    /// <summary>
    /// Generischer Monitor ohne Plug&amp;Play-Kennung; zaehlt nicht als echter Monitor.
    /// </summary>
    private const string GenericNonPnpMonitorId = @"MONITOR\Default_Monitor";

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>Die Anzeige-Variante von DEVMODEW (Position statt Druckerfeldern).</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public ushort dmSpecVersion;
        public ushort dmDriverVersion;
        public ushort dmSize;
        public ushort dmDriverExtra;
        public uint dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public uint dmDisplayOrientation;
        public uint dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public ushort dmLogPixels;
        public uint dmBitsPerPel;
        public uint dmPelsWidth;
        public uint dmPelsHeight;
        public uint dmDisplayFlags;
        public uint dmDisplayFrequency;
        public uint dmICMMethod;
        public uint dmICMIntent;
        public uint dmMediaType;
        public uint dmDitherType;
        public uint dmReserved1;
        public uint dmReserved2;
        public uint dmPanningWidth;
        public uint dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevicesW(string? device, uint devNum, ref DISPLAY_DEVICE displayDevice, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettingsW(string deviceName, int modeNum, ref DEVMODE devMode);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsExW(string deviceName, ref DEVMODE devMode, nint hwnd, uint flags, nint lParam);

    /// <summary>Ohne Geraet und Modus: wendet alle mit CDS_NORESET vorgemerkten Aenderungen an.</summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsExW(string? deviceName, nint devMode, nint hwnd, uint flags, nint lParam);

    /// <summary>Geraetename (z.B. \\.\DISPLAY3) des Adapters mit dieser Beschreibung, sonst null.</summary>
    public static string? FindAdapterByDescription(string description)
        => EnumerateAdapters().FirstOrDefault(a => a.DeviceString == description).DeviceName;

    public static bool IsAttachedToDesktop(string adapter)
        => EnumerateAdapters().Any(a => a.DeviceName == adapter
            && (a.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) != 0);

    /// <summary>
    /// Bindet den Adapter mit seinem gespeicherten (ersatzweise aktuellen) Modus rechts neben der
    /// Hauptanzeige an den Desktop an.
    /// </summary>
    public static bool TryAttachToDesktop(string adapter, Action<string>? log)
    {
        var mode = NewDevMode();
        // The registry mode is the one the adapter last had on the desktop; a never-used adapter
        // has none, so its current mode is taken instead.
        if (!EnumDisplaySettingsW(adapter, ENUM_REGISTRY_SETTINGS, ref mode) || mode.dmPelsWidth == 0)
        {
            mode = NewDevMode();
            if (!EnumDisplaySettingsW(adapter, ENUM_CURRENT_SETTINGS, ref mode) || mode.dmPelsWidth == 0)
            {
                log?.Invoke($"Anzeige {adapter}: kein Anzeigemodus bekannt - kann nicht angehaengt werden.");
                return false;
            }
        }

        // The primary display sits at 0,0, so its width is the first free x position to its right.
        var primary = EnumerateAdapters().FirstOrDefault(a => (a.StateFlags & DISPLAY_DEVICE_PRIMARY_DEVICE) != 0);
        var primaryMode = NewDevMode();
        mode.dmPositionX = primary.DeviceName != null && EnumDisplaySettingsW(primary.DeviceName, ENUM_CURRENT_SETTINGS, ref primaryMode)
            ? (int)primaryMode.dmPelsWidth
            : 0;
        mode.dmPositionY = 0;
        mode.dmFields |= DM_POSITION | DM_PELSWIDTH | DM_PELSHEIGHT;

        var result = ChangeDisplaySettingsExW(adapter, ref mode, 0, CDS_UPDATEREGISTRY | CDS_NORESET, 0);
        if (result == DISP_CHANGE_SUCCESSFUL)
            result = ChangeDisplaySettingsExW(null, 0, 0, 0, 0);
        if (result != DISP_CHANGE_SUCCESSFUL)
        {
            log?.Invoke($"Anzeige {adapter} konnte nicht an den Desktop angehaengt werden (Code {result}).");
            return false;
        }
        log?.Invoke($"Anzeige {adapter} mit {mode.dmPelsWidth}x{mode.dmPelsHeight} an den Desktop angehaengt.");
        return true;
    }

    /// <summary>
    /// Haengt alle anderen Desktop-Anzeigen ab, an denen kein echter Monitor haengt, und liefert
    /// ihre Geraetenamen.
    /// </summary>
    public static IReadOnlyList<string> DetachDisplaysWithoutRealMonitor(string keepAdapter, Action<string>? log)
    {
        var detached = new List<string>();
        foreach (var adapter in EnumerateAdapters())
        {
            if (adapter.DeviceName == keepAdapter || (adapter.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) == 0
                || EnumerateDevices(adapter.DeviceName).Any(m => IsRealMonitor(m.DeviceID)))
            {
                continue;
            }

            // A 0x0 mode at 0,0 removes the adapter from the desktop; CDS_NORESET only records it,
            // so all adapters change together in the call below.
            var mode = NewDevMode();
            mode.dmFields = DM_POSITION | DM_PELSWIDTH | DM_PELSHEIGHT;
            var result = ChangeDisplaySettingsExW(adapter.DeviceName, ref mode, 0, CDS_UPDATEREGISTRY | CDS_NORESET, 0);
            if (result == DISP_CHANGE_SUCCESSFUL)
                detached.Add(adapter.DeviceName);
            else
                log?.Invoke($"Anzeige {adapter.DeviceName} konnte nicht abgehaengt werden (Code {result}).");
        }

        if (detached.Count == 0)
            return detached;
        var applied = ChangeDisplaySettingsExW(null, 0, 0, 0, 0);
        if (applied != DISP_CHANGE_SUCCESSFUL)
        {
            log?.Invoke($"Abhaengen von {string.Join(", ", detached)} konnte nicht angewendet werden (Code {applied}).");
            return Array.Empty<string>();
        }
        log?.Invoke($"Anzeigen ohne echten Monitor abgehaengt: {string.Join(", ", detached)}.");
        return detached;
    }

    /// <summary>
    /// Echt ist ein Monitor mit einer MONITOR\-Kennung ausser dem generischen Standardmonitor.
    /// </summary>
    private static bool IsRealMonitor(string deviceId)
        => deviceId.StartsWith(@"MONITOR\", StringComparison.OrdinalIgnoreCase)
            && !deviceId.StartsWith(GenericNonPnpMonitorId, StringComparison.OrdinalIgnoreCase);

    private static List<DISPLAY_DEVICE> EnumerateAdapters() => EnumerateDevices(null);

    /// <summary>Ohne Geraet: die Anzeigeadapter; mit Adapternamen: die Monitore daran.</summary>
    private static List<DISPLAY_DEVICE> EnumerateDevices(string? parent)
    {
        var devices = new List<DISPLAY_DEVICE>();
        var device = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
        for (uint index = 0; EnumDisplayDevicesW(parent, index, ref device, 0); index++)
        {
            devices.Add(device);
            device = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
        }
        return devices;
    }

    private static DEVMODE NewDevMode() => new() { dmSize = (ushort)Marshal.SizeOf<DEVMODE>() };
}
