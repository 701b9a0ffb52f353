/*
 * Checks against the real data root that IpcPaths.Ensure creates the IPC directory, sets its Unix
 * modes, and moves a settings.json from the root into the IPC directory only when no file is
 * already there.
 */
namespace Fernwartung.Shared.Tests;

public class IpcPathsTests
{
    [Fact]
    public void Ensure_CreatesFoldersAndMovesLegacySettingsWithoutOverwriting()
    {
        var root = IpcPaths.DataRootPath;
        // Recorded so cleanup removes the whole root only if this test created it, and otherwise
        // deletes just the two files it wrote.
        var rootExisted = Directory.Exists(root);
        var legacy = Path.Combine(root, "settings.json");
        var target = IpcPaths.Combine("settings.json");
        try
        {
            IpcPaths.Ensure();
            Assert.True(Directory.Exists(IpcPaths.DirectoryPath));
            if (!OperatingSystem.IsWindows())
            {
                // The root must be rwxr-xr-x and the IPC directory rwxrwxrwx.
                Assert.Equal((UnixFileMode)0b111_101_101, File.GetUnixFileMode(root));
                Assert.Equal((UnixFileMode)0b111_111_111, File.GetUnixFileMode(IpcPaths.DirectoryPath));
            }

            File.WriteAllText(legacy, "alt");
            IpcPaths.Ensure();
            Assert.False(File.Exists(legacy));
            Assert.Equal("alt", File.ReadAllText(target));

            // The target already holds "alt", so this second legacy file must stay in the root and
            // the target must stay unchanged.
            File.WriteAllText(legacy, "noch aelter");
            IpcPaths.Ensure();
            Assert.Equal("noch aelter", File.ReadAllText(legacy));
            Assert.Equal("alt", File.ReadAllText(target));
        }
        finally
        {
            if (rootExisted)
            {
                File.Delete(legacy);
                File.Delete(target);
            }
            else if (Directory.Exists(root))
            {
                Directory.Delete(root, recursive: true);
            }
        }
    }
}
