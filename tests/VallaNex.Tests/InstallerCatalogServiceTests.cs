/*
 * Runs InstallerCatalogService against a local HttpListener that answers with release JSON. The
 * tests cover stable and nightly resolution, the error for a release without its expected asset,
 * and hash checks on download. Each test instance starts its own listener on a free loopback port
 * and closes it in Dispose.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace VallaNex.Tests;

public sealed class InstallerCatalogServiceTests : IDisposable
{
    /// <summary>
    /// The payload content doesn't matter. Only its length and SHA-256 are checked.
    /// </summary>
    private static readonly byte[] Ipa = Encoding.UTF8.GetBytes("not really an ipa");
    private readonly HttpListener listener = new();
    private readonly string baseAddress;

    public InstallerCatalogServiceTests()
    {
        // Binding to port 0 makes the OS choose a free port. The probe stops at once so the
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The trailing slash is required for an HttpListener prefix. This address also serves as
        // the API root given to the service.
        baseAddress = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(baseAddress);
        listener.Start();
        // The serve loop runs in the background and is deliberately not awaited.
        _ = ServeAsync();
    }

    /// <summary>
    /// Serves SideStore's stable and nightly releases, a LiveContainer release without its asset,
    /// and the IPA bytes.
    /// </summary>
    private async Task ServeAsync()
    {
        var digest = Convert.ToHexString(SHA256.HashData(Ipa)).ToLowerInvariant();
        // Builds a release with a single asset whose size, digest and download URL all point back
        // at this listener. The doubled $ lets single braces stay literal JSON.
        string Release(string tag, string asset) =>
            $$"""{"tag_name":"{{tag}}","assets":[{"name":"{{asset}}","size":{{Ipa.Length}},"digest":"sha256:{{digest}}","browser_download_url":"{{baseAddress}}download/{{tag}}"}]}""";
        // Serves one request at a time until Dispose closes the listener.
        while (listener.IsListening)
        {
            var context = await listener.GetContextAsync();
            var body = context.Request.Url!.AbsolutePath switch
            {
                "/repos/SideStore/SideStore/releases/latest" => Encoding.UTF8.GetBytes(Release("0.6.2", "sidestore.IPA")),
                "/repos/SideStore/SideStore/releases/tags/nightly" => Encoding.UTF8.GetBytes(Release("nightly-42", "SideStore.ipa")),
                "/repos/LiveContainer/LiveContainer/releases/latest" => Encoding.UTF8.GetBytes(Release("3.1", "LiveContainer.zip")),
                _ => Ipa
            };
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();

    /// <summary>
    /// Single throws if the catalog has no app with this id, or more than one.
    /// </summary>
    private static async Task<InstallerCatalogItem> AppAsync(string id) =>
        (await InstallerCatalogService.LoadCatalogAsync()).Apps.Single(app => app.Id == id);

    [Fact]
    public async Task Stable_and_nightly_resolve_their_own_release()
    {
        var service = new InstallerCatalogService(baseAddress);
        var sidestore = await AppAsync("sidestore");

        var stable = await service.ResolveAsync(sidestore, nightly: false);
        var nightly = await service.ResolveAsync(sidestore, nightly: true);

        // The stable asset's name differs in case from the nightly one and still resolves, so the
        // asset match ignores case.
        Assert.Equal(("0.6.2", "sidestore.IPA", baseAddress + "download/0.6.2"), (stable.Version, stable.FileName, stable.DownloadUrl));
        Assert.Equal(("nightly-42", Ipa.Length), (nightly.Version, (int)nightly.SizeBytes));
        // Compared ignoring case because the served digest is lowercase hex.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Ipa)), nightly.Sha256, ignoreCase: true);
    }

    [Fact]
    public async Task A_release_without_the_asset_fails_with_a_message()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(async () => await new InstallerCatalogService(baseAddress).ResolveAsync(await AppAsync("livecontainer"), nightly: false));

        // This release offers only a .zip asset, so resolution fails with this exact message.
        Assert.Equal("The stable LiveContainer release has no LiveContainer.ipa download.", error.Message);
    }

    [Fact]
    public async Task Download_keeps_a_matching_file_and_removes_a_mismatched_one()
    {
        var service = new InstallerCatalogService(baseAddress);
        var download = await service.ResolveAsync(await AppAsync("sidestore"), nightly: true);

        // Size and hash both match the served bytes, so the file is kept.
        var path = await service.DownloadAsync(download);
        Assert.Equal(Ipa, File.ReadAllBytes(path));

        // Copies the resolved download with a different expected hash. Its distinct version lets
        // the final assertion look for any leftover file by name.
        var tampered = new InstallerResolvedDownload { App = download.App, Version = "tampered", FileName = download.FileName, DownloadUrl = download.DownloadUrl, SizeBytes = download.SizeBytes, Sha256 = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(tampered));
        // A download that fails the hash check must leave no file behind.
        Assert.Empty(Directory.GetFiles(InstallerCatalogService.DownloadFolder, "*tampered*"));
    }
}
