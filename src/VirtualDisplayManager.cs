/*
 * Installs, switches and tracks a root-enumerated virtual display device through the Windows
 * SetupAPI, and makes it the only active desktop display when asked. EnsureInstalled trusts the
 * catalog signer and adds the INF to the driver store. It then creates the device, binds the
 * driver and leaves the device disabled. TryTurnOnAsync or TryEnableDeviceOnly with
 * TryMakeSoleDisplayAsync turn it on, and TryTurnOff or RestoreDetachedDisplays undo the desktop
 * changes. A JSON state file shared by all these paths records the package hash, the driver-store
 * INF name, the topology before the first turn-on and the adapters that were detached, so a later
 * call can reverse what an earlier one did.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Fernwartung.Shared;

/// <summary>
/// Haelt den im Paket <c>DisplayDriver</c> mitgelieferten virtuellen Monitor
/// einsatzbereit und schaltet ihn bei Bedarf ein. Das Geraet bleibt registriert
/// und wird nur ein- und ausgeschaltet.
/// </summary>
public static class VirtualDisplayManager
{
    /// <summary>
    /// Hardware ID written onto the device in CreateRootDevice and matched by FindDevices and
    /// UpdateDriverForDevice, so all three must agree.
    /// </summary>
    public const string HardwareId = @"Root\FernwartungVdd";
    /// <summary>
    /// Adapter description that the display-resolution code searches for to find the virtual
    /// adapter once the device is enabled.
    /// </summary>
    public const string AdapterDescription = "Fernwartung Virtueller Bildschirm";

    /// <summary>
    /// Hardwarekennung des Monitoreintrags, den Windows fuer den virtuellen Bildschirm anlegt.
    /// </summary>
    private const string MonitorHardwareId = @"MONITOR\LUG0001";
    /// <summary>
    /// The INF and DLL must both exist for IsPackageAvailable to report the package as usable.
    /// </summary>
    private const string InfFileName = "FernwartungVdd.inf";
    private const string DriverFileName = "FernwartungVdd.dll";
    /// <summary>
    /// The catalog is checked only in TrustCatalogPublisher, and installation stops if it is
    /// missing.
    /// </summary>
    private const string CatalogFileName = "FernwartungVdd.cat";
    /// <summary>
    /// Optional stamp file whose trimmed, lower-cased text replaces the computed package hash.
    /// </summary>
    private const string SourceHashFileName = "FernwartungVdd.sourcehash";

    /// <summary>
    /// Generischer Monitor ohne Plug&amp;Play-Kennung; zaehlt nicht als anderer Monitor.
    /// </summary>
    private const string GenericNonPnpMonitorId = @"MONITOR\Default_Monitor";

    /// <summary>
    /// Flag and function values passed to the SetupAPI and newdev imports below, under their
    /// SetupAPI names.
    /// </summary>
    private const uint DIGCF_PRESENT = 0x00000002;
    private const uint DIGCF_ALLCLASSES = 0x00000004;
    private const uint DICD_GENERATE_ID = 0x00000001;
    private const uint SPDRP_HARDWAREID = 0x00000001;
    private const uint SPDRP_CONFIGFLAGS = 0x0000000A;
    private const uint CONFIGFLAG_DISABLED = 0x00000001;
    private const uint DIF_REMOVE = 0x00000005;
    private const uint DIF_PROPERTYCHANGE = 0x00000012;
    private const uint DIF_REGISTERDEVICE = 0x00000019;
    private const uint DICS_ENABLE = 0x00000001;
    private const uint DICS_DISABLE = 0x00000002;
    private const uint DICS_FLAG_GLOBAL = 0x00000001;
    private const uint DICS_FLAG_CONFIGSPECIFIC = 0x00000002;
    private const uint INSTALLFLAG_FORCE = 0x00000001;
    private const uint SPOST_PATH = 0x00000002;
    private const uint SUOI_FORCEDELETE = 0x00000001;
    /// <summary>
    /// Handle value that SetupDiGetClassDevsW and SetupDiCreateDeviceInfoList return on failure,
    /// and the value DeviceQuery treats as "nothing to destroy".
    /// </summary>
    private static readonly IntPtr INVALID_HANDLE_VALUE = new(-1);
    /// <summary>
    /// Display class GUID, copied to a local in CreateRootDevice because the imports take it by
    /// ref.
    /// </summary>
    private static Guid GUID_DEVCLASS_DISPLAY = new("4d36e968-e325-11ce-bfc1-08002be10318");

    /// <summary>
    /// Every set handle obtained from these imports is released with SetupDiDestroyDeviceInfoList,
    /// either directly or through DeviceQuery.Dispose.
    /// </summary>
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr SetupDiGetClassDevsW(IntPtr classGuid, string? enumerator, IntPtr hwndParent, uint flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern IntPtr SetupDiCreateDeviceInfoList(ref Guid classGuid, IntPtr hwndParent);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiCreateDeviceInfoW(IntPtr deviceInfoSet, string deviceName, ref Guid classGuid,
        string? deviceDescription, IntPtr hwndParent, uint creationFlags, ref SP_DEVINFO_DATA deviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData,
        uint property, out uint propertyRegDataType, byte[] propertyBuffer, uint propertyBufferSize, out uint requiredSize);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiSetDeviceRegistryPropertyW(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData,
        uint property, byte[] propertyBuffer, uint propertyBufferSize);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiSetClassInstallParamsW(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData,
        ref SP_PROPCHANGE_PARAMS classInstallParams, int classInstallParamsSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiCallClassInstaller(uint installFunction, IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupCopyOEMInfW(string sourceInfFileName, string? oemSourceMediaLocation, uint oemSourceMediaType,
        uint copyStyle, StringBuilder destinationInfFileName, uint destinationInfFileNameSize,
        out uint requiredSize, IntPtr destinationInfFileNameComponent);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupUninstallOEMInfW(string infFileName, uint flags, IntPtr reserved);

    [DllImport("newdev.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool UpdateDriverForPlugAndPlayDevicesW(IntPtr hwndParent, string hardwareId,
        string fullInfPath, uint installFlags, out bool rebootRequired);

    /// <summary>
    /// cbSize must be set to the marshalled size of this struct before it is passed to any SetupAPI
    /// call, which is why each enumeration step creates a fresh instance.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SP_DEVINFO_DATA
    {
        public int cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SP_CLASSINSTALL_HEADER
    {
        public int cbSize;
        public uint InstallFunction;
    }

    /// <summary>
    /// Class-install parameters for DIF_PROPERTYCHANGE, filled in by PropertyChange with the
    /// requested enable or disable and the scope.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SP_PROPCHANGE_PARAMS
    {
        public SP_CLASSINSTALL_HEADER ClassInstallHeader;
        public uint StateChange;
        public uint Scope;
        public uint HwProfile;
    }

    public static string PackageDirectory(string installDir) =>
        Path.Combine(installDir, "DisplayDriver");

    /// <summary>
    /// Machine-wide state file under the common application data folder, read and rewritten as a
    /// whole by ReadState and WriteState.
    /// </summary>
    private static string StatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Fernwartung", "display-driver.json");

    /// <summary>
    /// Persisted JSON shape of the state, and every field may be absent. The Remember* helpers and
    /// EnsureInstalled load it, change it and write it back.
    /// </summary>
    private sealed class DriverState
    {
        /// <summary>
        /// Compared in EnsureInstalled with ComputePackageHash to skip reinstalling an unchanged
        /// package.
        /// </summary>
        public string? PackageHash { get; set; }
        /// <summary>
        /// File name that SetupCopyOEMInfW gave the INF in the driver store. It is needed to
        /// uninstall that entry later.
        /// </summary>
        public string? OemInfName { get; set; }

        /// <summary>Aktive Anzeigetopologie vor dem ersten Einschalten. Null heisst: nie umgeschaltet.</summary>
        public uint TopologyBeforeTurnOn { get; set; }

        /// <summary>Geraetekennungen der Desktop-Anzeigen, die zugunsten des Virtuellen abgehaengt wurden.</summary>
        public string[]? DetachedAdapters { get; set; }
    }

    /// <summary>
    /// Checks only the INF and DLL, so a package can pass here and still fail later in
    /// TrustCatalogPublisher for lack of a catalog.
    /// </summary>
    public static bool IsPackageAvailable(string installDir)
    {
        var dir = PackageDirectory(installDir);
        return File.Exists(Path.Combine(dir, InfFileName)) && File.Exists(Path.Combine(dir, DriverFileName));
    }

    // ------------------------------------------------------------------ Installation

    /// <summary>
    /// Spielt das gebuendelte Paket in den Treiberspeicher ein und legt das Geraet an.
    /// Idempotent: ein unveraendertes Paket wird kein zweites Mal eingespielt, ein
    /// aktualisiertes ersetzt den vorhandenen Eintrag im Treiberspeicher.
    /// </summary>
    public static bool EnsureInstalled(string installDir, Action<string>? log = null)
    {
        try
        {
            // A missing package returns false without logging.
            if (!IsPackageAvailable(installDir))
                return false;

            var packageDir = PackageDirectory(installDir);
            var infPath = Path.Combine(packageDir, InfFileName);
            var hash = ComputePackageHash(packageDir);

            var state = ReadState();
            // A missing state gives a null hash, which never matches, so the first run always
            // installs. A matching hash still reinstalls when the device has disappeared.
            if (state?.PackageHash == hash && IsDevicePresent())
                return true;

            log?.Invoke("Virtueller Bildschirm: spiele Treiberpaket ein ...");

            // The catalog signer is trusted before the INF is copied, so that the driver store
            // accepts the signed package.
            if (!TrustCatalogPublisher(Path.Combine(packageDir, CatalogFileName), log))
                return false;
            // If copying fails, the previously recorded name is kept so the uninstall step below
            // does not remove the entry still in use.
            var oemInfName = CopyOemInf(infPath, log) ?? state?.OemInfName;

            // The device is created only when none is present, so repeated installs do not add
            // duplicate root devices.
            if (!IsDevicePresent() && !CreateRootDevice(log))
                return false;
            if (!UpdateDriverForDevice(infPath, log))
                return false;

            // The device is left switched off after installation, and the result of that switch is
            // ignored.
            TrySetEnabled(false, log);

            // An updated package got a new oem*.inf name; the one it replaces leaves the driver store.
            if (!string.IsNullOrWhiteSpace(state?.OemInfName) && !string.Equals(state.OemInfName, oemInfName, StringComparison.OrdinalIgnoreCase))
                SetupUninstallOEMInfW(state.OemInfName, 0, IntPtr.Zero);

            // The new state holds only the hash and INF name.
            WriteState(new DriverState { PackageHash = hash, OemInfName = oemInfName });
            log?.Invoke("Virtueller Bildschirm: Treiber installiert, Geraet angelegt und deaktiviert.");
            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke("Virtueller Bildschirm: Installation fehlgeschlagen - " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Entfernt Geraet und Treiberpaket.
    /// Wirft nicht.
    /// </summary>
    public static bool TryRemove(Action<string>? log = null)
    {
        // Each failing step clears ok but does not stop the later steps, so removal goes as far as
        // it can.
        var ok = true;
        try
        {
            using (var query = FindDevices())
            {
                foreach (var data in query.Devices)
                {
                    // The foreach variable cannot be passed by ref, so it is copied before the
                    // class-installer call.
                    var removeData = data;
                    if (!SetupDiCallClassInstaller(DIF_REMOVE, query.Set, ref removeData))
                    {
                        log?.Invoke($"Virtueller Bildschirm: Geraet konnte nicht entfernt werden (Fehler {Marshal.GetLastWin32Error()}).");
                        ok = false;
                    }
                }
            }

            // The monitor entries the virtual adapter created are removed too, including ones that
            // are no longer present.
            if (!RemovePhantomMonitors(log))
                ok = false;

            var oemInfName = ReadState()?.OemInfName;
            // Force-deletes the driver-store entry only when a name was recorded. With no state
            // file the package stays in the store and ok is unchanged.
            if (!string.IsNullOrWhiteSpace(oemInfName) && !SetupUninstallOEMInfW(oemInfName, SUOI_FORCEDELETE, IntPtr.Zero))
            {
                log?.Invoke($"Virtueller Bildschirm: Treiberpaket {oemInfName} blieb im Treiberspeicher (Fehler {Marshal.GetLastWin32Error()}).");
                ok = false;
            }

            // The state file is dropped even after partial failure, and a failed delete is
            // ignored.
            try { File.Delete(StatePath); } catch { }
            return ok;
        }
        catch (Exception ex)
        {
            log?.Invoke("Virtueller Bildschirm: Entfernen fehlgeschlagen - " + ex.Message);
            return false;
        }
    }

    public static bool IsDevicePresent()
    {
        try
        {
            // Any SetupAPI or enumeration exception counts as "not present".
            using var query = FindDevices();
            return query.Devices.Count > 0;
        }
        catch { return false; }
    }

    /// <summary>True, wenn das Geraet eingeschaltet ist.</summary>
    public static bool IsEnabled()
    {
        try
        {
            using var query = FindDevices();
            foreach (var data in query.Devices)
            {
                var d = data;
                var flags = GetConfigFlags(query.Set, ref d);
                // Only the first device whose config flags can be read and lack the disabled bit
                // makes the result true. Unreadable flags count as disabled.
                if (flags != null && (flags.Value & CONFIGFLAG_DISABLED) == 0)
                    return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Gibt es neben dem virtuellen Bildschirm noch mindestens einen anderen
    /// praesenten Monitor?
    /// </summary>
    public static bool HasOtherPresentMonitor()
    {
        // Enumerates every present device under the DISPLAY enumerator across all classes.
        var set = SetupDiGetClassDevsW(IntPtr.Zero, "DISPLAY", IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
        // If enumeration cannot start, the method answers true, so callers behave as if another
        // monitor exists.
        if (set == INVALID_HANDLE_VALUE)
            return true;

        try
        {
            var data = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf<SP_DEVINFO_DATA>() };
            // Each index gets a freshly initialised struct. The loop ends when
            // SetupDiEnumDeviceInfo returns false past the last device.
            for (uint index = 0; SetupDiEnumDeviceInfo(set, index, ref data); index++, data = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf<SP_DEVINFO_DATA>() })
            {
                if (HasOtherMonitorHardwareId(set, ref data))
                    return true;
            }
            return false;
        }
        catch { return true; }
        finally { SetupDiDestroyDeviceInfoList(set); }
    }

    private static bool HasOtherMonitorHardwareId(IntPtr set, ref SP_DEVINFO_DATA data)
    {
        // A 2048-byte buffer holds 1024 UTF-16 characters. A hardware-ID list longer than that
        // makes the call fail, and the device is not counted.
        var buffer = new byte[2048];
        if (!SetupDiGetDeviceRegistryPropertyW(set, ref data, SPDRP_HARDWAREID, out _, buffer, (uint)buffer.Length, out var size)
            || size == 0)
        {
            return false;
        }

        // The bytes are decoded as UTF-16 and the multi-string is split on NUL, with the empty
        // trailing entries dropped.
        var ids = Encoding.Unicode.GetString(buffer, 0, (int)Math.Min(size, (uint)buffer.Length))
            .Split('\0', StringSplitOptions.RemoveEmptyEntries);
        // Only MONITOR\ IDs count, apart from this driver's own monitor ID and anything starting
        // with the generic non-PnP monitor ID. A device listing only MONITOR\LUG0001 therefore
        // gives false.
        return ids.Any(id => id.StartsWith(@"MONITOR\", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(id, MonitorHardwareId, StringComparison.OrdinalIgnoreCase)
            && !id.StartsWith(GenericNonPnpMonitorId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Schaltet den virtuellen Monitor ein und macht ihn zur einzigen aktiven Anzeige.
    /// </summary>
    public static async Task<bool> TryTurnOnAsync(Action<string>? log = null)
    {
        // The topology is recorded before the device is enabled, because enabling changes the
        // layout that is active. TryTurnOff uses this value to decide what to reapply; a value
        // already recorded by an earlier call is the original one and stays.
        if ((ReadState()?.TopologyBeforeTurnOn ?? 0) == 0)
            RememberTopology(DisplayTopologyController.GetCurrentTopology());
        // The device must be enabled before the adapter can show up, and failure here ends the
        // call without touching the desktop.
        if (!TrySetEnabled(true, log))
            return false;

        string? adapter = null;
        // Polls up to 40 times at 250 ms intervals, about 10 seconds, which matches the timeout
        // named in the log message.
        for (int attempt = 0; attempt < 40 && adapter == null; attempt++)
        {
            adapter = DisplayResolutionController.FindAdapterByDescription(AdapterDescription);
            if (adapter == null)
                await Task.Delay(250);
        }

        if (adapter == null)
        {
            log?.Invoke("Virtueller Bildschirm: eingeschaltet, erschien aber innerhalb von 10s nicht als Anzeigeadapter.");
            return false;
        }

        // An adapter already on the desktop skips the topology switch and goes straight to
        // detaching the other displays.
        if (DisplayResolutionController.IsAttachedToDesktop(adapter))
        {
            log?.Invoke($"Virtueller Bildschirm: {adapter} ist bereits Teil des Desktops.");
            return MakeSoleDisplay(adapter, log);
        }

        // First tries the Extend topology, then polls up to 20 times at 250 ms. A hit on the third
        // check, for example, logs 750 ms.
        DisplayTopologyController.TryApply(DisplayTopologyController.TopologyExtend, log);
        for (int sofort = 1; sofort <= 20; sofort++)
        {
            if (DisplayResolutionController.IsAttachedToDesktop(adapter))
            {
                log?.Invoke($"Virtueller Bildschirm: nach {sofort * 250} ms als {adapter} am Desktop.");
                return MakeSoleDisplay(adapter, log);
            }
            await Task.Delay(250);
        }

        log?.Invoke("Virtueller Bildschirm: 'erweitern' hat nicht gegriffen - versuche die klassische Variante.");
        // Falls back to attaching the adapter directly when the topology switch did not attach it.
        if (DisplayResolutionController.TryAttachToDesktop(adapter, log))
            return MakeSoleDisplay(adapter, log);

        log?.Invoke("Virtueller Bildschirm: eingeschaltet, kam aber nicht als nutzbare Anzeige zustande.");
        return false;
    }

    /// <summary>
    /// Schaltet den virtuellen Anzeigeadapter ein, ohne ihn an den Windows-Desktop anzubinden.
    /// Erst <see cref="TryMakeSoleDisplayAsync"/> in der Sitzung, die ihn benutzen soll, macht
    /// ihn zur einzigen Anzeige.
    /// </summary>
    public static bool TryEnableDeviceOnly(Action<string>? log = null)
    {
        return TrySetEnabled(true, log);
    }

    public static async Task<bool> TryMakeSoleDisplayAsync(Action<string>? log = null)
    {
        // Works only on a device that is present and already enabled, for example by
        // TryEnableDeviceOnly, and enables nothing itself.
        if (!IsDevicePresent() || !IsEnabled()) return false;
        string? adapter = null;
        // Waits at most 20 × 250 ms, about 5 seconds, for the adapter to appear in the calling
        // session.
        for (int attempt = 0; attempt < 20 && adapter == null; attempt++)
        {
            adapter = DisplayResolutionController.FindAdapterByDescription(AdapterDescription);
            if (adapter == null) await Task.Delay(250);
        }
        if (adapter == null)
        {
            log?.Invoke("Virtueller Bildschirm: eingeschaltet, erscheint in dieser Sitzung aber nicht als Anzeigeadapter.");
            return false;
        }
        if (!DisplayResolutionController.IsAttachedToDesktop(adapter))
        {
            // The topology switch, polling and direct attach mirror TryTurnOnAsync, but the attach
            // result is not checked. Detaching below runs either way.
            DisplayTopologyController.TryApply(DisplayTopologyController.TopologyExtend, log);
            for (int attempt = 0; attempt < 20 && !DisplayResolutionController.IsAttachedToDesktop(adapter); attempt++)
                await Task.Delay(250);
            if (!DisplayResolutionController.IsAttachedToDesktop(adapter))
                DisplayResolutionController.TryAttachToDesktop(adapter, log);
        }
        // Newly detached adapters are merged with those already recorded, so TryTurnOff reattaches
        // all of them.
        var detached = DisplayResolutionController.DetachDisplaysWithoutRealMonitor(adapter, log);
        RememberAlsoDetached(detached);
        // Returns false whenever nothing was detached on this call, even if the adapter is
        // attached, for example when a repeat call finds the other displays already detached.
        return detached.Count > 0;
    }

    /// <summary>Haengt die beim Einschalten abgeschalteten Anzeigen wieder an.</summary>
    public static void RestoreDetachedDisplays(Action<string>? log = null)
    {
        // With no state or an empty list there is nothing to reattach and the state is not
        // rewritten.
        var adapters = ReadState()?.DetachedAdapters;
        if (adapters == null || adapters.Length == 0) return;
        foreach (var adapter in adapters)
        {
            // Each adapter is reattached on its own, so one failure does not stop the rest.
            try { DisplayResolutionController.TryAttachToDesktop(adapter, log); }
            catch (Exception ex) { log?.Invoke($"Virtueller Bildschirm: {adapter} wieder anhaengen fehlgeschlagen - {ex.Message}"); }
        }
        // The list is cleared after every attempt, including failed ones, so later calls do not
        // retry them.
        RememberDetached(Array.Empty<string>());
    }

    /// <summary>
    /// Haengt die uebrigen Anzeigen ab und merkt sich, welche es waren.
    /// </summary>
    private static bool MakeSoleDisplay(string adapter, Action<string>? log)
    {
        try
        {
            // Records the adapters detached on this call together with those already in the state.
            RememberAlsoDetached(DisplayResolutionController.DetachDisplaysWithoutRealMonitor(adapter, log));
        }
        catch (Exception ex)
        {
            log?.Invoke("Virtueller Bildschirm: Phantom-Anschluesse abhaengen fehlgeschlagen - " + ex.Message);
        }
        // Always reports success once the adapter is attached. A failure while detaching only
        // shows up in the log.
        return true;
    }

    /// <summary>
    /// Schaltet wieder ab und stellt - falls unterwegs umgeschaltet wurde - die frueher
    /// aktive Anzeigetopologie wieder her.
    /// </summary>
    public static bool TryTurnOff(Action<string>? log = null)
    {
        // Displays are reattached before the virtual device is switched off, so the desktop is not
        // left with no active display.
        foreach (var adapter in ReadState()?.DetachedAdapters ?? Array.Empty<string>())
        {
            try { DisplayResolutionController.TryAttachToDesktop(adapter, log); }
            catch (Exception ex) { log?.Invoke($"Virtueller Bildschirm: {adapter} wieder anhaengen fehlgeschlagen - {ex.Message}"); }
        }
        RememberDetached(Array.Empty<string>());
        // The disable result becomes the return value, while the topology is restored whatever it
        // was.
        var ok = TrySetEnabled(false, log);
        var vor = ReadState()?.TopologyBeforeTurnOn ?? 0;
        // A recorded 0 means nothing was recorded and Extend is not reapplied. Any other recorded
        // topology is applied again.
        switch (vor)
        {
            case 0:
                break;
            case DisplayTopologyController.TopologyExtend:
                break;
            default:
                DisplayTopologyController.TryApply(vor, log);
                break;
        }
        // Resetting to 0 lets the next TryTurnOnAsync record the topology that is active at that
        // time.
        RememberTopology(0);
        return ok;
    }

    public static bool TrySetEnabled(bool enabled, Action<string>? log = null)
    {
        try
        {
            using var query = FindDevices();
            // With no matching device this returns false and logs, which EnsureInstalled ignores
            // but TryTurnOnAsync treats as failure.
            if (query.Devices.Count == 0)
            {
                log?.Invoke("Virtueller Bildschirm: kein Geraet vorhanden - nichts umzuschalten.");
                return false;
            }

            // Every matching device is switched, and the first device that still fails after
            // retries ends the loop with false.
            foreach (var data in query.Devices)
            {
                var d = data;
                if (!PropertyChangeWithRetry(query.Set, ref d, enabled ? DICS_ENABLE : DICS_DISABLE, log))
                    return false;
            }

            log?.Invoke("Virtueller Bildschirm: " + (enabled ? "eingeschaltet" : "ausgeschaltet") + ".");
            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke("Virtueller Bildschirm: Umschalten fehlgeschlagen - " + ex.Message);
            return false;
        }
    }

    // ------------------------------------------------------------------ SetupAPI

    private sealed class DeviceQuery : IDisposable
    {
        public IntPtr Set => _set;
        private IntPtr _set = INVALID_HANDLE_VALUE;
        public List<SP_DEVINFO_DATA> Devices { get; } = new();

        public DeviceQuery(IntPtr set) => _set = set;

        public void Dispose()
        {
            // A set that failed to open, or was already freed, is skipped.
            if (_set != INVALID_HANDLE_VALUE && _set != IntPtr.Zero)
            {
                SetupDiDestroyDeviceInfoList(_set);
                _set = INVALID_HANDLE_VALUE;
            }
        }
    }

    /// <summary>
    /// Returns a lower-case hex string that identifies the package contents.
    /// </summary>
    private static string ComputePackageHash(string packageDir)
    {
        var stamp = Path.Combine(packageDir, SourceHashFileName);
        // A non-empty stamp file wins over hashing the files, so the stamp must change whenever
        // the package does.
        if (File.Exists(stamp))
        {
            var stamped = File.ReadAllText(stamp).Trim();
            if (stamped.Length > 0)
                return stamped.ToLowerInvariant();
        }

        var bytes = new List<byte>();
        // The INF's and the DLL's SHA-256 are appended in that order, 32 bytes each, and the 64
        // bytes are hashed again into 64 hex characters. The catalog is not part of the hash.
        foreach (var file in new[] { InfFileName, DriverFileName })
            bytes.AddRange(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(Path.Combine(packageDir, file))));
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes.ToArray())).ToLowerInvariant();
    }

    /// <summary>
    /// Hinterlegt das Zertifikat, mit dem der Katalog signiert ist, als vertrauenswuerdigen
    /// Herausgeber - aber nur, wenn es dasselbe ist, mit dem auch der Agent selbst signiert ist.
    /// </summary>
    private static bool TrustCatalogPublisher(string catalogPath, Action<string>? log)
    {
        if (!File.Exists(catalogPath))
        {
            log?.Invoke("Virtueller Bildschirm: kein Katalog (.cat) im Paket - abgebrochen, ein Treiberpaket ohne Katalog nimmt Windows nicht an.");
            return false;
        }

        try
        {
            // Reads the certificate of the catalog's Authenticode signature and throws if the
            // catalog is unsigned, which the catch turns into false.
            using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(catalogPath));
            using var own = TryGetOwnSignerCertificate();
            if (own == null)
            {
                log?.Invoke("Virtueller Bildschirm: eigene Signatur nicht lesbar (unsignierter Build?) - Treiber wird nicht installiert.");
                return false;
            }
            // The catalog is accepted only when its signer's thumbprint equals the signer of this
            // program.
            if (!string.Equals(own.Thumbprint, signer.Thumbprint, StringComparison.OrdinalIgnoreCase))
            {
                log?.Invoke($"Virtueller Bildschirm: Katalog ist mit einem fremden Zertifikat signiert ({signer.Thumbprint}, erwartet {own.Thumbprint}) - Treiber wird nicht installiert.");
                return false;
            }

            // Adds the signer to the local machine's TrustedPublisher store only when that
            // thumbprint is not already there, so repeated installs add nothing.
            using var store = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            if (store.Certificates.Find(X509FindType.FindByThumbprint, signer.Thumbprint, false).Count == 0)
            {
                store.Add(signer);
                log?.Invoke("Virtueller Bildschirm: Herausgeberzertifikat " + signer.Thumbprint + " als vertrauenswuerdig hinterlegt.");
            }
            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke("Virtueller Bildschirm: Herausgeberzertifikat konnte nicht hinterlegt werden - " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Liest das Signaturzertifikat der eigenen Assembly bzw. des laufenden Prozesses.
    /// </summary>
    private static X509Certificate2? TryGetOwnSignerCertificate()
    {
        // The assembly file is tried first, then the process executable. Empty or missing paths
        // and unsigned files are skipped, and the first readable signature is returned.
        foreach (var candidate in new[] { typeof(VirtualDisplayManager).Assembly.Location, Environment.ProcessPath })
        {
            if (string.IsNullOrEmpty(candidate) || !File.Exists(candidate))
                continue;
            try { return new X509Certificate2(X509Certificate.CreateFromSignedFile(candidate)); }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Uebernimmt das Paket in den Treiberspeicher.
    /// Wirft nicht.
    /// </summary>
    private static string? CopyOemInf(string infPath, Action<string>? log)
    {
        // Buffer of 260 characters for the driver-store path of the copied INF.
        var destination = new StringBuilder(260);
        if (!SetupCopyOEMInfW(infPath, null, SPOST_PATH, 0, destination, (uint)destination.Capacity, out _, IntPtr.Zero))
        {
            log?.Invoke($"Virtueller Bildschirm: Uebernahme in den Treiberspeicher fehlgeschlagen (Fehler {Marshal.GetLastWin32Error()}).");
            return null;
        }
        // Only the file name is kept, because SetupUninstallOEMInfW takes the name and not the
        // full path.
        return Path.GetFileName(destination.ToString());
    }

    /// <summary>
    /// Ordnet den Treiber dem Geraet zu.
    /// </summary>
    private static bool UpdateDriverForDevice(string infPath, Action<string>? log)
    {
        // Binds the INF to every device with this hardware ID, forcing the install. The reboot
        // flag is discarded.
        if (!UpdateDriverForPlugAndPlayDevicesW(IntPtr.Zero, HardwareId, infPath, INSTALLFLAG_FORCE, out _))
        {
            log?.Invoke($"Virtueller Bildschirm: Treiberzuordnung fehlgeschlagen (Fehler {Marshal.GetLastWin32Error()}).");
            return false;
        }

        return true;
    }

    private static bool CreateRootDevice(Action<string>? log)
    {
        var classGuid = GUID_DEVCLASS_DISPLAY;
        // Creates an empty set for the display class, to which the new device element is added.
        var set = SetupDiCreateDeviceInfoList(ref classGuid, IntPtr.Zero);
        if (set == INVALID_HANDLE_VALUE)
        {
            log?.Invoke($"Virtueller Bildschirm: Geraeteliste konnte nicht angelegt werden (Fehler {Marshal.GetLastWin32Error()}).");
            return false;
        }

        try
        {
            var data = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf<SP_DEVINFO_DATA>() };
            // DICD_GENERATE_ID lets SetupAPI derive a unique instance ID from the base name
            // "Display".
            if (!SetupDiCreateDeviceInfoW(set, "Display", ref classGuid, null, IntPtr.Zero, DICD_GENERATE_ID, ref data))
            {
                log?.Invoke($"Virtueller Bildschirm: Geraeteeintrag konnte nicht erzeugt werden (Fehler {Marshal.GetLastWin32Error()}).");
                return false;
            }

            // A REG_MULTI_SZ with a single entry needs two trailing NULs, one ending the string
            // and one ending the list.
            var multiSz = Encoding.Unicode.GetBytes(HardwareId + "\0\0");
            if (!SetupDiSetDeviceRegistryPropertyW(set, ref data, SPDRP_HARDWAREID, multiSz, (uint)multiSz.Length))
            {
                log?.Invoke($"Virtueller Bildschirm: Hardware-ID konnte nicht gesetzt werden (Fehler {Marshal.GetLastWin32Error()}).");
                return false;
            }

            // Registering turns the in-memory element into a real device. Without it the device
            // would not persist and FindDevices would not find it.
            if (!SetupDiCallClassInstaller(DIF_REGISTERDEVICE, set, ref data))
            {
                log?.Invoke($"Virtueller Bildschirm: Geraet konnte nicht registriert werden (Fehler {Marshal.GetLastWin32Error()}).");
                return false;
            }

            return true;
        }
        finally
        {
            // The set is freed on every path, including early returns after a failed step.
            SetupDiDestroyDeviceInfoList(set);
        }
    }

    /// <summary>Praesente Geraete mit dieser Hardware-ID.</summary>
    private static DeviceQuery FindDevices() => FindDevices("ROOT", HardwareId, presentOnly: true);

    /// <summary>
    /// Lists devices under the given enumerator and keeps those whose hardware ID equals hardwareId
    /// exactly. Passing presentOnly false also includes devices that are not currently present.
    /// </summary>
    private static DeviceQuery FindDevices(string enumerator, string hardwareId, bool presentOnly)
    {
        var flags = DIGCF_ALLCLASSES | (presentOnly ? DIGCF_PRESENT : 0u);
        var set = SetupDiGetClassDevsW(IntPtr.Zero, enumerator, IntPtr.Zero, flags);
        var query = new DeviceQuery(set);
        // A failed enumeration yields an empty query, so callers see zero devices instead of an
        // error.
        if (set == INVALID_HANDLE_VALUE)
            return query;

        var data = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf<SP_DEVINFO_DATA>() };
        for (uint index = 0; SetupDiEnumDeviceInfo(set, index, ref data); index++)
        {
            if (MatchesHardwareId(set, ref data, hardwareId))
                query.Devices.Add(data);
            // A fresh struct with cbSize set is needed for each index, since the list already
            // holds its own copy of the current one.
            data = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf<SP_DEVINFO_DATA>() };
        }

        return query;
    }

    /// <summary>
    /// Entfernt die Monitoreintraege MONITOR\LUG0001, auch nicht praesente.
    /// </summary>
    private static bool RemovePhantomMonitors(Action<string>? log)
    {
        var ok = true;
        // Non-present entries are included so that monitor entries left behind by earlier sessions
        // are removed as well.
        using (var query = FindDevices("DISPLAY", MonitorHardwareId, presentOnly: false))
        {
            foreach (var data in query.Devices)
            {
                var removeData = data;
                if (!SetupDiCallClassInstaller(DIF_REMOVE, query.Set, ref removeData))
                {
                    log?.Invoke($"Virtueller Bildschirm: Monitoreintrag konnte nicht entfernt werden (Fehler {Marshal.GetLastWin32Error()}).");
                    ok = false;
                }
            }

            // The count reports every entry found, including any that failed to be removed.
            if (query.Devices.Count > 0)
                log?.Invoke($"Virtueller Bildschirm: {query.Devices.Count} Monitoreintrag/-eintraege entfernt.");
            return ok;
        }
    }

    /// <summary>
    /// Matching is exact and case-insensitive across all hardware IDs of the device. Like
    /// HasOtherMonitorHardwareId, it treats an unreadable or empty list as no match.
    /// </summary>
    private static bool MatchesHardwareId(IntPtr set, ref SP_DEVINFO_DATA data, string hardwareId)
    {
        var buffer = new byte[2048];
        if (!SetupDiGetDeviceRegistryPropertyW(set, ref data, SPDRP_HARDWAREID, out _, buffer, (uint)buffer.Length, out var size)
            || size == 0)
        {
            return false;
        }

        var ids = Encoding.Unicode.GetString(buffer, 0, (int)Math.Min(size, (uint)buffer.Length))
            .Split('\0', StringSplitOptions.RemoveEmptyEntries);
        return ids.Any(id => string.Equals(id, hardwareId, StringComparison.OrdinalIgnoreCase));
    }

    private static uint? GetConfigFlags(IntPtr set, ref SP_DEVINFO_DATA data)
    {
        // Config flags are a single 32-bit value, so four bytes are enough. A failed read returns
        // null.
        var buffer = new byte[4];
        if (!SetupDiGetDeviceRegistryPropertyW(set, ref data, SPDRP_CONFIGFLAGS, out _, buffer, (uint)buffer.Length, out _))
            return null;
        return BitConverter.ToUInt32(buffer, 0);
    }

    /// <summary>
    /// Schaltet das Geraet um; bis zu vier Versuche im Abstand von 700 ms.
    /// </summary>
    private static bool PropertyChangeWithRetry(IntPtr set, ref SP_DEVINFO_DATA data, uint stateChange, Action<string>? log)
    {
        // Four attempts with 700 ms between them give at most three sleeps, about 2.1 seconds of
        // blocking in the calling thread.
        const int maxAttempts = 4;
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            if (PropertyChange(set, ref data, stateChange, DICS_FLAG_GLOBAL))
            {
                // After a global enable, the configuration-specific enable is also applied, and
                // its result is ignored.
                if (stateChange == DICS_ENABLE)
                    PropertyChange(set, ref data, DICS_ENABLE, DICS_FLAG_CONFIGSPECIFIC);
                return true;
            }

            // The error is read right after the failing call, before logging or sleeping can
            // change it.
            var error = Marshal.GetLastWin32Error();
            if (attempt == maxAttempts)
            {
                log?.Invoke($"Virtueller Bildschirm: {(stateChange == DICS_ENABLE ? "Einschalten" : "Ausschalten")} auch nach {maxAttempts} Versuchen fehlgeschlagen (Fehler {error}).");
                return false;
            }

            log?.Invoke($"Virtueller Bildschirm: {(stateChange == DICS_ENABLE ? "Einschalten" : "Ausschalten")} fehlgeschlagen (Fehler {error}) - Versuch {attempt + 1} von {maxAttempts} in 700 ms.");
            Thread.Sleep(700);
        }

        return false;
    }

    private static bool PropertyChange(IntPtr set, ref SP_DEVINFO_DATA data, uint stateChange, uint scope)
    {
        // The header must name DIF_PROPERTYCHANGE and carry its own size for SetupAPI to accept
        // the parameters. HwProfile 0 means the current hardware profile.
        var p = new SP_PROPCHANGE_PARAMS
        {
            ClassInstallHeader = new SP_CLASSINSTALL_HEADER
            {
                cbSize = Marshal.SizeOf<SP_CLASSINSTALL_HEADER>(),
                InstallFunction = DIF_PROPERTYCHANGE
            },
            StateChange = stateChange,
            Scope = scope,
            HwProfile = 0
        };

        // The parameters must be attached to the device before the class installer is called, or
        // that call has nothing to apply.
        if (!SetupDiSetClassInstallParamsW(set, ref data, ref p, Marshal.SizeOf<SP_PROPCHANGE_PARAMS>()))
            return false;

        return SetupDiCallClassInstaller(DIF_PROPERTYCHANGE, set, ref data);
    }

    // ------------------------------------------------------------ Zustand der Anzeigen

    private static void RememberDetached(IReadOnlyList<string> adapters)
    {
        // A missing or unreadable state starts fresh, so writing here can recreate a deleted state
        // file.
        var state = ReadState() ?? new DriverState();
        // An empty list is stored as null, and the write is skipped when the list is unchanged.
        var next = adapters.Count == 0 ? null : adapters.ToArray();
        if ((state.DetachedAdapters ?? Array.Empty<string>()).SequenceEqual(next ?? Array.Empty<string>()))
            return;
        state.DetachedAdapters = next;
        WriteState(state);
    }

    /// <summary>
    /// Nimmt neu abgehaengte Anzeigen zu den schon gemerkten hinzu: ein wiederholter Aufruf haengt
    /// nichts Neues ab, die frueheren muessen beim Ausschalten trotzdem wieder angehaengt werden.
    /// </summary>
    private static void RememberAlsoDetached(IReadOnlyList<string> adapters)
        => RememberDetached((ReadState()?.DetachedAdapters ?? Array.Empty<string>()).Union(adapters).ToArray());

    private static void RememberTopology(uint topology)
    {
        var state = ReadState() ?? new DriverState();
        // Skips the write when the value is unchanged. Passing 0 clears the recorded topology.
        if (state.TopologyBeforeTurnOn == topology) return;
        state.TopologyBeforeTurnOn = topology;
        WriteState(state);
    }

    private static DriverState? ReadState()
    {
        try
        {
            // A missing file, unreadable file or invalid JSON all give null, which callers treat
            // as "no state".
            return File.Exists(StatePath)
                ? JsonSerializer.Deserialize<DriverState>(File.ReadAllText(StatePath))
                : null;
        }
        catch { return null; }
    }

    private static void WriteState(DriverState state)
    {
        try
        {
            // Creates the folder on first use. Write errors are swallowed, so a failed save is not
            // reported to any caller.
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(state));
        }
        catch { }
    }
}
