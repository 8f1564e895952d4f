/*
 * Loads the quick-install catalog shipped beside the executable, resolves an app's stable or
 * nightly release through the GitHub releases API, and downloads its IPA into
 * LocalApplicationData/VallaNex/Downloads, checking the size and, when the release gives it, the
 * SHA-256. A download that fails a check leaves no file behind.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace VallaNex;

public sealed class InstallerCatalogService
{
    /// <summary>
    /// One client is shared by every instance so connections are reused. Its ten-minute timeout
    /// applies to every request sent through it.
    /// </summary>
    private static readonly HttpClient Client = CreateClient();
    private readonly Uri apiBase;

    public InstallerCatalogService(string apiBaseAddress = "https://api.github.com/")
    {
        apiBase = new Uri(apiBaseAddress.TrimEnd('/') + "/");
    }

    public static string DownloadFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VallaNex",
        "Downloads");

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // The GitHub API refuses requests that have no User-Agent header.
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("VallaNex", "1.3"));
        return client;
    }

    public static async Task<InstallerCatalogEnvelope> LoadCatalogAsync()
    {
        // The catalog is read from the executable's folder. A missing file throws, and a file
        // holding JSON null gives an empty envelope.
        await using var stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "installer-catalog.json"));
        return await JsonSerializer.DeserializeAsync<InstallerCatalogEnvelope>(stream) ?? new InstallerCatalogEnvelope();
    }

    public async Task<InstallerResolvedDownload> ResolveAsync(InstallerCatalogItem app, bool nightly, CancellationToken cancellationToken = default)
    {
        // Stable asks GitHub for the latest release, and nightly asks for the release tagged
        // nightly. The channel therefore depends on the repository keeping that tag.
        var release = nightly ? "releases/tags/nightly" : "releases/latest";
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(apiBase, $"repos/{app.Repository}/{release}"));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        using var response = await Client.SendAsync(request, cancellationToken);
        // Any non-success status, such as 404 for a missing release, throws before the JSON is
        // read.
        response.EnsureSuccessStatusCode();
        using var json = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(cancellationToken), cancellationToken: cancellationToken);

        var channel = nightly ? "nightly" : "stable";
        foreach (var asset in json.RootElement.GetProperty("assets").EnumerateArray())
        {
            var name = asset.GetProperty("name").GetString() ?? "";
            // Assets are matched to the catalog's asset name ignoring case. The first match is
            // returned, and later assets are not examined.
            if (!name.Equals(app.AssetName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A digest is accepted only in the "sha256:<hex>" form, and the prefix is cut off. Any
            // other form leaves Sha256 null, and DownloadAsync then skips the hash check.
            var digest = asset.TryGetProperty("digest", out var digestValue) ? digestValue.GetString() : null;
            return new InstallerResolvedDownload
            {
                App = app,
                Version = json.RootElement.GetProperty("tag_name").GetString() ?? channel,
                FileName = name,
                DownloadUrl = asset.GetProperty("browser_download_url").GetString() ?? "",
                SizeBytes = asset.GetProperty("size").GetInt64(),
                Sha256 = digest?.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) == true ? digest["sha256:".Length..] : null
            };
        }

        // Reached when no asset in the release carries the catalog's asset name.
        throw new InvalidOperationException($"The {channel} {app.Name} release has no {app.AssetName} download.");
    }

    /// <summary>
    /// Downloads the release's IPA and returns its path; progress receives 0 to 100.
    /// </summary>
    public async Task<string> DownloadAsync(InstallerResolvedDownload download, Action<double>? progress = null, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(DownloadFolder);
        // Splitting at characters that are invalid in file names and joining the pieces removes
        // them, so a tag such as v1.2/beta becomes v1.2beta.
        var version = string.Concat(download.Version.Split(Path.GetInvalidFileNameChars()));
        // The version goes between the name and the extension, so App.ipa at v1.2 becomes
        // App-v1.2.ipa. Each version gets its own file, and downloading the same version again
        // overwrites it.
        var destination = Path.Combine(DownloadFolder, $"{Path.GetFileNameWithoutExtension(download.FileName)}-{version}{Path.GetExtension(download.FileName)}");
        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body streams to
            // disk instead of being buffered whole in memory.
            using var response = await Client.GetAsync(download.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var output = File.Create(destination))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    received += read;
                    // Progress is reported only when the expected size is known. Math.Min caps it
                    // at 100 if more bytes arrive than announced.
                    if (download.SizeBytes > 0)
                    {
                        progress?.Invoke(Math.Min(100, received * 100.0 / download.SizeBytes));
                    }
                }
            }

            // Runs after both streams are disposed, so FileInfo sees the fully flushed length.
            if (download.SizeBytes > 0 && new FileInfo(destination).Length != download.SizeBytes)
            {
                throw new InvalidDataException($"The {download.FileName} download is incomplete.");
            }

            if (download.Sha256 is not null)
            {
                await using var stream = File.OpenRead(destination);
                // Convert.ToHexString produces uppercase hex, so the comparison ignores case to
                // match a lowercase published digest.
                if (!Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)).Equals(download.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException($"The {download.FileName} download does not match its published SHA-256.");
                }
            }
            return destination;
        }
        catch
        {
            // Every failure, including cancellation and a failed size or hash check, removes the
            // partial file before rethrowing. File.Delete does nothing when the file was never
            // created.
            File.Delete(destination);
            throw;
        }
    }
}
