/*
 * Builds a driver package under a temporary install directory and checks that it counts as
 * available only with both the .inf and the .dll. Installation still refuses without a .cat
 * catalog and logs why.
 */
namespace Fernwartung.Shared.Tests;

public class VirtualDisplayManagerTests
{
    [Fact]
    public void Package_NeedsInfAndDllAndIsNotInstalledWithoutCatalog()
    {
        var installDir = Directory.CreateTempSubdirectory("fw-vdd-").FullName;
        try
        {
            var package = Directory.CreateDirectory(VirtualDisplayManager.PackageDirectory(installDir)).FullName;
            File.WriteAllText(Path.Combine(package, "FernwartungVdd.inf"), "[Version]");
            Assert.False(VirtualDisplayManager.IsPackageAvailable(installDir));

            File.WriteAllText(Path.Combine(package, "FernwartungVdd.dll"), "MZ");
            Assert.True(VirtualDisplayManager.IsPackageAvailable(installDir));

            var log = new List<string>();
            // EnsureInstalled reports failure through its return value and writes the reason to
            // the supplied log callback.
            Assert.False(VirtualDisplayManager.EnsureInstalled(installDir, log.Add));
            Assert.Contains(log, line => line.Contains("kein Katalog (.cat)"));
        }
        finally
        {
            Directory.Delete(installDir, recursive: true);
        }
    }
}
