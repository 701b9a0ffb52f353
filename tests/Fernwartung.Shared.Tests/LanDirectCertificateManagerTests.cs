/*
 * Exercises the LAN certificate cycle end to end: CreateCsr makes a key and a PEM request, a
 * throwaway self-signed CA signs it, and PersistIssuedCertificate stores key and certificate as a
 * PFX. IsCachedCertificateStillValid must accept that file only for the exact IP set and a long
 * enough remaining lifetime.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Fernwartung.Shared.Tests;

public class LanDirectCertificateManagerTests
{
    private static readonly string[] Ips = ["192.168.1.20", "10.0.0.5", "fe80::1"];

    [Fact]
    public void IssuedCertificate_StaysValidOnlyForTheSameIpsAndLongEnough()
    {
        var dir = Directory.CreateTempSubdirectory("fw-cert-").FullName;
        try
        {
            using var caKey = RSA.Create(2048);
            var caRequest = new CertificateRequest("CN=Test-CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks the test root as a CA, with a critical extension, so it may sign the leaf
            // certificates.
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));

            var valid = Path.Combine(dir, "lan.pfx");
            var expiring = Path.Combine(dir, "expiring.pfx");
            Issue(ca, valid, TimeSpan.FromDays(90));
            Issue(ca, expiring, TimeSpan.FromDays(10));

            Assert.True(LanDirectCertificateManager.IsCachedCertificateStillValid(valid, Ips));
            // A subset and a superset of the issued IPs both count as invalid, so the IP list must
            // match exactly.
            Assert.False(LanDirectCertificateManager.IsCachedCertificateStillValid(valid, ["192.168.1.20"]));
            Assert.False(LanDirectCertificateManager.IsCachedCertificateStillValid(valid, [.. Ips, "10.0.0.6"]));
            // Ten days left fails where ninety days pass, so the cutoff lies between them; a
            // missing file gives false instead of an exception.
            Assert.False(LanDirectCertificateManager.IsCachedCertificateStillValid(expiring, Ips));
            Assert.False(LanDirectCertificateManager.IsCachedCertificateStillValid(Path.Combine(dir, "fehlt.pfx"), Ips));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void CreateCsr_RejectsAnEntryThatIsNoIpAddress()
    {
        Assert.Throws<FormatException>(() => LanDirectCertificateManager.CreateCsr("geraet-1", ["192.168.1.20", "pc-buero"]));
    }

    private static void Issue(X509Certificate2 ca, string path, TimeSpan lifetime)
    {
        var (key, csrPem) = LanDirectCertificateManager.CreateCsr("geraet-1", Ips);
        using (key)
        {
            // The server side copies the requested extensions, the IP addresses among them.
            var request = CertificateRequest.LoadSigningRequestPem(csrPem, HashAlgorithmName.SHA256,
                CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions, RSASignaturePadding.Pkcs1);
            // Backdated five minutes so the leaf is already valid when checked; eight random bytes
            // serve as the serial number.
            using var leaf = request.Create(ca, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.Add(lifetime),
                RandomNumberGenerator.GetBytes(8));
            LanDirectCertificateManager.PersistIssuedCertificate(key, leaf.ExportCertificatePem(), path);
        }
    }
}
