/*
 * Handles the certificate for direct LAN connections, which is cached as a PFX file.
 * IsCachedCertificateStillValid decides whether that file can be reused. If not, CreateCsr makes
 * an RSA 2048 key and a PEM signing request naming the device IPs. The caller keeps the returned
 * key and passes it, along with the signed PEM leaf, to PersistIssuedCertificate, which writes the
 * key and certificate together to the same path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Fernwartung.Shared;

public static class LanDirectCertificateManager
{
    private static readonly TimeSpan RenewalThreshold = TimeSpan.FromDays(14);
    private const string SubjectAltNameOid = "2.5.29.17"; // id-ce-subjectAltName

    public static bool IsCachedCertificateStillValid(string certificatePath, IReadOnlyCollection<string> currentLocalIps)
    {
        if (certificatePath is null || !File.Exists(certificatePath))
        {
            return false;
        }

        try
        {
            // The file is opened without a password. An unreadable or corrupt file ends up in the
            // catch block and returns false.
            using var cert = new X509Certificate2(certificatePath, (string?)null, X509KeyStorageFlags.Exportable);

            // Still valid for at least two more weeks?
            if (cert.NotAfter - DateTime.Now < RenewalThreshold)
            {
                return false;
            }

            // Matches the device's current IP addresses?
            var certIps = ExtractSanIps(cert);
            return certIps.SetEquals(currentLocalIps);
        }
        catch
        {
            return false;
        }
    }

    private static HashSet<string> ExtractSanIps(X509Certificate2 cert)
    {
        var ips = new HashSet<string>();
        foreach (var ext in cert.Extensions)
        {
            if (ext.Oid?.Value != SubjectAltNameOid)
            {
                continue;
            }

            // IPAddress.ToString() is the form CreateCsr parses.
            foreach (var ip in new X509SubjectAlternativeNameExtension(ext.RawData).EnumerateIPAddresses())
            {
                ips.Add(ip.ToString());
            }
        }
        return ips;
    }

    public static (RSA rsa, string csrPem) CreateCsr(string deviceUid, IReadOnlyCollection<string> localIps)
    {
        var rsa = RSA.Create(2048);
        var subjectName = new X500DistinguishedName($"CN={deviceUid}");
        var request = new CertificateRequest(subjectName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        var sanBuilder = new SubjectAlternativeNameBuilder();
        foreach (var ip in localIps)
        {
            // A malformed address string throws here, and nothing in this method catches it.
            sanBuilder.AddIpAddress(IPAddress.Parse(ip));
        }
        request.CertificateExtensions.Add(sanBuilder.Build(critical: false));

        var csrBytes = request.CreateSigningRequest();
        var csrPem = PemEncoding.WriteString("CERTIFICATE REQUEST", csrBytes);
        // The caller owns the key, must keep it until the signed certificate arrives, and is
        // responsible for disposing it.
        return (rsa, csrPem);
    }

    public static void PersistIssuedCertificate(RSA privateKey, string leafCertPem, string certificatePath)
    {
        using var leafCert = X509Certificate2.CreateFromPem(leafCertPem);
        using var certWithKey = leafCert.CopyWithPrivateKey(privateKey);

        // The PFX is exported without a password.
        var pfxBytes = certWithKey.Export(X509ContentType.Pfx);
        Directory.CreateDirectory(Path.GetDirectoryName(certificatePath)!);
        // Any existing certificate at this path is overwritten.
        File.WriteAllBytes(certificatePath, pfxBytes);
    }
}
