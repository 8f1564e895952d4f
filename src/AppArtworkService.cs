/*
 * Fetches an app icon for a bundle identifier. It looks first in a local PNG cache named by the
 * identifier's SHA-256 hash, then in the public iTunes lookup endpoint. A network hit is decoded,
 * written to the cache and returned. A missing result, an unmatched result or any failure yields
 * null. Only cancellation requested through the caller's token escapes as an exception.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace VallaNex;

public sealed class AppArtworkService
{
    /// <summary>
    /// One static client is shared by all instances. When the 12-second timeout expires, the
    /// cancellation it raises is not the caller's, so the catch below turns it into null.
    /// </summary>
    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromSeconds(12)
    };

    private static readonly string CacheDirectory = Path.Combine(
        Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
        "VallaNex",
        "Artwork");

    public async Task<BitmapImage?> LookupAsync(
        string bundleId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(bundleId))
        {
            return null;
        }

        // Hashing gives a fixed 64-character hex file name whatever characters the identifier
        // holds. The hash is case-sensitive, so "Com.X" and "com.x" get separate cache files,
        // although the lookup match below ignores case.
        var hash = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(bundleId)));
        var cachedPath = Path.Combine(CacheDirectory, hash + ".png");
        if (File.Exists(cachedPath))
        {
            // Any read or decode failure here, including cancellation, falls through to a network
            // fetch. With a cancelled token, that fetch then throws and is rethrown.
            try
            {
                return Decode(await File.ReadAllBytesAsync(
                    cachedPath, cancellationToken));
            }
            catch
            {
                // Corrupt cache entries are ignored and refreshed.
            }
        }

        try
        {
            // Escaping keeps characters such as '&' or spaces in the identifier from altering the
            // query string.
            var url = "https://itunes.apple.com/lookup?bundleId=" +
                      Uri.EscapeDataString(bundleId);
            using var response = await Client.GetAsync(url, cancellationToken);
            response.EnsureSuccessStatusCode();

            await using var jsonStream =
                await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(
                jsonStream, cancellationToken: cancellationToken);

            // If "results" is missing, the method returns null. If it exists but is not an array,
            // EnumerateArray throws, and the generic catch also returns null.
            if (!document.RootElement.TryGetProperty(
                    "results", out var results))
            {
                return null;
            }

            foreach (var result in results.EnumerateArray())
            {
                // The response can list several apps, so only an entry whose bundleId equals the
                // requested one, ignoring case, is used.
                if (!result.TryGetProperty(
                        "bundleId", out var resultBundleId) ||
                    !string.Equals(
                        resultBundleId.GetString(),
                        bundleId,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // An entry without an absolute https artwork URL is skipped, and scanning
                // continues with later results.
                if (result.TryGetProperty(
                        "artworkUrl100", out var artworkProperty) &&
                    Uri.TryCreate(
                        artworkProperty.GetString(),
                        UriKind.Absolute,
                        out var artworkUri) &&
                    artworkUri.Scheme == Uri.UriSchemeHttps)
                {
                    var imageBytes = await Client.GetByteArrayAsync(
                        artworkUri, cancellationToken);
                    // Decoding happens before the cache write, so bytes that are not a valid image
                    // never reach the cache.
                    var image = Decode(imageBytes);

                    Directory.CreateDirectory(CacheDirectory);
                    await File.WriteAllBytesAsync(
                        cachedPath, imageBytes, cancellationToken);
                    return image;
                }
            }
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            // Missing artwork is expected for prerelease and private apps.
        }

        return null;
    }

    /// <summary>
    /// OnLoad makes EndInit read the whole stream, so disposing the MemoryStream on return is
    /// harmless. Freeze makes the bitmap immutable, so it can be used from threads other than the
    /// one that built it.
    /// </summary>
    private static BitmapImage Decode(byte[] bytes)
    {
        var image = new BitmapImage();
        using var stream = new MemoryStream(bytes);
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
