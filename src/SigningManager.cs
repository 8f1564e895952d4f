/*
 * Holds plain data about a signing backend, a signing certificate and the signing environment, and
 * reads certificate details from a file. ReadCertificate is the only behaviour. It loads the file
 * and copies the subject, issuer, thumbprint and validity dates into a SigningCertificateInfo.
 * When anything fails it returns null instead of throwing.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace VallaNex;

public class SigningBackendInfo
{
    public bool IsAvailable { get; set; }
    public string ExecutablePath { get; set; } = "";
    public string Version { get; set; } = "";
    public string Status { get; set; } = "";
    public string Details { get; set; } = "";
}

public class SigningCertificateInfo
{
    public string Subject { get; set; } = "";
    public string Issuer { get; set; } = "";
    public string Thumbprint { get; set; } = "";
    public DateTime NotBefore { get; set; }
    public DateTime NotAfter { get; set; }
    /// <summary>
    /// Compares in UTC so the result does not depend on the time zone of NotAfter.
    /// </summary>
    public bool IsExpired => DateTime.UtcNow > NotAfter.ToUniversalTime();
}

public class SigningCertificateManager
{
    /// <summary>
    /// Returns null when the file is missing or cannot be loaded, a wrong password included, so
    /// callers must check for null.
    /// </summary>
    public SigningCertificateInfo ReadCertificate(string certificatePath, string password = null)
    {
        if (!File.Exists(certificatePath))
        {
            return null;
        }

        try
        {
            byte[] bytes = File.ReadAllBytes(certificatePath);
            // With no password the bytes load as a single certificate. With a password they load
            // as a PKCS#12 bundle with exportable keys.
            X509Certificate2 certificate = string.IsNullOrEmpty(password)
                ? X509CertificateLoader.LoadCertificate(bytes)
                : X509CertificateLoader.LoadPkcs12(
                    bytes,
                    password,
                    X509KeyStorageFlags.Exportable);

            return new SigningCertificateInfo
            {
                Subject = certificate.Subject,
                Issuer = certificate.Issuer,
                Thumbprint = certificate.Thumbprint ?? "",
                NotBefore = certificate.NotBefore,
                NotAfter = certificate.NotAfter
            };
        }
        catch
        {
            return null;
        }
    }
}

public class SigningEnvironmentInfo
{
    public bool IsWindows { get; set; }
    public bool IsMacOS { get; set; }
    public bool AppleCodeSignAvailable { get; set; }
    public string Status { get; set; } = "";
    public string Details { get; set; } = "";
}
