using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Fernwartung.Shared;

/// <summary>
/// Legt die Ordner des Dienstes an und setzt ihre Zugriffsrechte: unter Windows eigene ACLs ohne
/// Vererbung vom uebergeordneten Ordner, sonst Unix-Dateimodi.
/// </summary>
public static class SecretProtector
{
    /// <summary>
    /// Datenwurzel: SYSTEM und Administratoren Vollzugriff, Benutzer Lesen und Ausfuehren (0755).
    /// </summary>
    public static void HardenDirectoryPermissions(string path)
    {
        Directory.CreateDirectory(path);
        if (OperatingSystem.IsWindows())
            SetAcl(path, WellKnownSidType.BuiltinUsersSid, FileSystemRights.ReadAndExecute);
        else
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
    }

    /// <summary>
    /// Gemeinsamer ipc-Ordner: SYSTEM und Administratoren Vollzugriff, angemeldete Benutzer
    /// Aendern (0777), damit Dienst und Programme in einer Benutzersitzung dort Dateien tauschen.
    /// </summary>
    public static void PrepareSharedIpcDirectory(string path)
    {
        Directory.CreateDirectory(path);
        if (OperatingSystem.IsWindows())
            SetAcl(path, WellKnownSidType.AuthenticatedUserSid, FileSystemRights.Modify);
        else
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                | UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute
                | UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute);
    }

    [SupportedOSPlatform("windows")]
    private static void SetAcl(string path, WellKnownSidType userGroup, FileSystemRights userRights)
    {
        var security = new DirectorySecurity();
        // Cuts inheritance from the parent and drops the inherited entries, so only the rules
        // below apply.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        AddRule(security, WellKnownSidType.LocalSystemSid, FileSystemRights.FullControl);
        AddRule(security, WellKnownSidType.BuiltinAdministratorsSid, FileSystemRights.FullControl);
        AddRule(security, userGroup, userRights);
        new DirectoryInfo(path).SetAccessControl(security);
    }

    [SupportedOSPlatform("windows")]
    private static void AddRule(DirectorySecurity security, WellKnownSidType sid, FileSystemRights rights)
    {
        // The rules are handed down to every file and folder created inside.
        security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), rights,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
            AccessControlType.Allow));
    }
}
