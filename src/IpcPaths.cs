/*
 * Finds the shared data folder inside the machine-wide application data directory and its ipc
 * subfolder, and prepares both. Ensure first hardens the data root and then prepares the ipc
 * directory through SecretProtector. It then moves settings.json into ipc, so the move runs only
 * after that directory has been handled.
 */
using System;
using System.IO;

namespace Fernwartung.Shared;

public static class IpcPaths
{
    public static string DirectoryPath
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Fernwartung", "ipc");
        }
    }

    public static string DataRootPath
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Fernwartung");
        }
    }

    /// <summary>
    /// The old settings location is the data root itself, one level above ipc.
    /// </summary>
    private static string LegacyDirectoryPath => DataRootPath;

    public static string Combine(string fileName) => Path.Combine(DirectoryPath, fileName);

    public static void Ensure()
    {
        HardenDataRoot();
        SecretProtector.PrepareSharedIpcDirectory(DirectoryPath);
        MigrateLegacySettings();
    }

    public static void HardenDataRoot()
    {
        SecretProtector.HardenDirectoryPermissions(DataRootPath);
    }

    private static void MigrateLegacySettings()
    {
        try
        {
            var oldPath = Path.Combine(LegacyDirectoryPath, "settings.json");
            var newPath = Combine("settings.json");
            // A settings.json already in ipc takes precedence, and in that case the old file stays
            // where it is.
            if (File.Exists(oldPath) && !File.Exists(newPath))
                File.Move(oldPath, newPath);
        }
        catch
        {
        }
    }
}
