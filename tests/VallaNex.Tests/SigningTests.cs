/*
 * Tests reading a signing certificate, detecting the backend, installing through it and reading
 * back install history. The class shares the "device" collection with the other device tests.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace VallaNex.Tests;

[Collection("device")]
public class SigningTests
{
    /// <summary>
    /// Makes a self-signed RSA certificate valid for the year ending at notAfter. It is exported as
    /// PKCS#12 to a uniquely named temp file, protected by the password the tests pass back.
    /// </summary>
    private static string MakePkcs12(DateTimeOffset notAfter)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Test Developer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(notAfter.AddYears(-1), notAfter);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".p12");
        File.WriteAllBytes(path, certificate.Export(X509ContentType.Pkcs12, "secret"));
        return path;
    }

    [Fact]
    public void Certificate_is_read_with_its_password_and_expiry()
    {
        var manager = new SigningCertificateManager();
        var path = MakePkcs12(DateTimeOffset.UtcNow.AddYears(1));

        var info = manager.ReadCertificate(path, "secret");

        Assert.NotNull(info);
        Assert.Equal("CN=Test Developer", info.Subject);
        // An X.509 thumbprint is a SHA-1 hash in hex, which is 40 characters.
        Assert.Equal(40, info.Thumbprint.Length);
        Assert.True(info.NotBefore < DateTime.Now && info.NotAfter > DateTime.Now);
        Assert.False(info.IsExpired);
        // A wrong password and a missing file both give null instead of throwing.
        Assert.Null(manager.ReadCertificate(path, "wrong"));
        Assert.Null(manager.ReadCertificate(path + ".missing", "secret"));
        // A certificate that expired yesterday still loads but is flagged as expired.
        Assert.True(manager.ReadCertificate(MakePkcs12(DateTimeOffset.UtcNow.AddDays(-1)), "secret")!.IsExpired);
    }

    [Fact]
    public async Task Backend_is_detected_with_its_version()
    {
        var info = await new SigningBackendService().DetectAsync();

        Assert.True(info.IsAvailable, info.Details);
        Assert.Equal("0.9.0-stand-in", info.Version);
    }

    [Fact]
    public async Task Install_through_the_backend_puts_the_app_on_the_device()
    {
        using var device = new SimulatedDevice();
        var ipa = TestEnvironment.MakeIpa(("CFBundleIdentifier", "com.test.signed"), ("CFBundleDisplayName", "Signed"), ("CFBundleShortVersionString", "3.0"));
        var stages = new List<(int, string)>();

        // No certificate is given, so the secrets are the Apple ID and password.
        var result = await new SigningBackendService().InstallAsync(ipa, SimulatedDevice.Udid, ["me@example.com", "password"], progress: (percent, stage) => stages.Add((percent, stage)));

        Assert.True(result.Success, result.Error);
        Assert.True(File.Exists(result.OutputPath));
        // The last progress report must be 100 with the "Installed" stage.
        Assert.Equal((100, "Installed"), stages[^1]);
        Assert.Contains(new InstalledDeviceApp("Signed", "com.test.signed", "3.0", "Device scan"), await new InstalledAppsService().ScanAsync());
    }

    [Fact]
    public async Task Install_for_another_device_fails_with_the_backend_error()
    {
        // This UDID is not the connected device's, so the backend exits with an error. FailureText
        // carries that error into Error.
        var result = await new SigningBackendService().InstallAsync(TestEnvironment.MakeIpa(("CFBundleIdentifier", "com.test.other")), "0000-OTHER", ["me@example.com", "password"]);

        Assert.False(result.Success);
        Assert.Contains("0000-OTHER not found", result.Error);
    }

    [Fact]
    public async Task History_reads_back_newest_first()
    {
        await InstallationHistoryService.RecordAsync("First", "Installed");
        await InstallationHistoryService.RecordAsync("Second", "Failed");

        var entries = await InstallationHistoryService.ReadAsync();

        // Take(2) skips any entries left by earlier runs. The two new records must come back
        // newest first.
        Assert.Equal([("Second", "Failed"), ("First", "Installed")], entries.Take(2).Select(e => (e.AppName, e.Result)));
    }
}
