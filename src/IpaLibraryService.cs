/*
 * Keeps a local library of IPA files, each stored under the uppercase SHA-256 hex of its bytes
 * plus .ipa, with a JSON manifest of entries beside them. Import hashes the source, copies it
 * through a temporary file that is hashed again before being moved into place, and then appends a
 * manifest entry. Removal deletes both the file and its entry. The three public operations share
 * one per-instance semaphore, so their manifest reads and rewrites don't interleave within one
 * instance.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Claunia.PropertyList;

namespace VallaNex;

public sealed class IpaLibraryService
{
    public static string LibraryFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VallaNex", "IpaLibrary");
    private static string ManifestPath => Path.Combine(LibraryFolder, "library.json");
    private readonly SemaphoreSlim gate = new(1, 1);

    public async Task<IReadOnlyList<LibraryIpaEntry>> ListAsync()
    {
        await gate.WaitAsync();
        // Entries whose file is gone are hidden here but stay in the manifest; the newest imports
        // come first.
        try { return (await ReadManifestAsync()).Where(e => File.Exists(e.FilePath)).OrderByDescending(e => e.ImportedUtc).ToArray(); }
        finally { gate.Release(); }
    }

    public async Task<LibraryIpaEntry> ImportAsync(string sourcePath)
    {
        if (!File.Exists(sourcePath) || !Path.GetExtension(sourcePath).Equals(".ipa", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Choose an existing .ipa file.");
        // Metadata is read before the lock is taken, so an archive without a usable Info.plist or
        // bundle ID fails before the library is touched.
        var meta = ReadIpaMetadata(sourcePath);

        await gate.WaitAsync();
        string? tmp = null;
        try
        {
            Directory.CreateDirectory(LibraryFolder);
            string hash;
            // Convert.ToHexString gives 64 uppercase hex characters, which name the stored file
            // and key the manifest.
            await using (var stream = File.OpenRead(sourcePath)) hash = Convert.ToHexString(await SHA256.HashDataAsync(stream));
            var dest = Path.Combine(LibraryFolder, hash + ".ipa");
            var items = await ReadManifestAsync();
            var existing = items.FirstOrDefault(e => e.Sha256.Equals(hash, StringComparison.OrdinalIgnoreCase));
            // The copy is skipped when a file for this hash exists, so identical bytes are stored
            // once; if the entry exists but its file is missing, the file is copied again and the
            // old entry is returned.
            if (!File.Exists(dest))
            {
                tmp = Path.Combine(LibraryFolder, Guid.NewGuid().ToString("N") + ".tmp");
                await using (var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, true))
                await using (var output = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true))
                    await input.CopyToAsync(output);
                // Rehashing the copy catches a source that changed after the first hash; the throw
                // leaves tmp set, so the finally block deletes it.
                await using (var verify = File.OpenRead(tmp))
                    if (!Convert.ToHexString(await SHA256.HashDataAsync(verify)).Equals(hash, StringComparison.OrdinalIgnoreCase)) throw new IOException("The source IPA changed during import. Please try again.");
                File.Move(tmp, dest);
                // Cleared so the finally block won't delete the file now stored under its final
                // name.
                tmp = null;
            }
            if (existing is not null) return existing;
            // A file already on disk that has no manifest entry reaches this point and gets a
            // fresh entry.
            var item = new LibraryIpaEntry(hash, meta.Name, meta.BundleId, meta.Version, new FileInfo(dest).Length, DateTime.UtcNow);
            items.Add(item);
            await WriteManifestAsync(items);
            return item;
        }
        finally
        {
            if (tmp is not null && File.Exists(tmp)) File.Delete(tmp);
            gate.Release();
        }
    }

    public async Task RemoveAsync(string sha256)
    {
        if (!ValidHash(sha256)) throw new InvalidOperationException("Invalid library item.");
        await gate.WaitAsync();
        try
        {
            var items = await ReadManifestAsync();
            if (!items.Any(e => e.Sha256.Equals(sha256, StringComparison.OrdinalIgnoreCase))) return;
            // Stored names are uppercase, so a lowercase hash still finds its file.
            var path = Path.Combine(LibraryFolder, sha256.ToUpperInvariant() + ".ipa");
            if (File.Exists(path)) File.Delete(path);
            items.RemoveAll(e => e.Sha256.Equals(sha256, StringComparison.OrdinalIgnoreCase));
            await WriteManifestAsync(items);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Accepts exactly 64 hex digits in either case; null fails.
    /// </summary>
    private static bool ValidHash(string? hash) => hash?.Length == 64 && hash.All(Uri.IsHexDigit);

    private static async Task<List<LibraryIpaEntry>> ReadManifestAsync()
    {
        if (!File.Exists(ManifestPath)) return [];
        var json = await File.ReadAllTextAsync(ManifestPath);
        var raw = JsonSerializer.Deserialize<List<LibraryIpaEntry>>(json) ?? [];
        // Drops null entries and malformed hashes, and keeps only the first entry for each hash
        // compared without case.
        return raw.Where(e => e is not null && ValidHash(e.Sha256))
                  .GroupBy(e => e.Sha256, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
    }

    private static async Task WriteManifestAsync(List<LibraryIpaEntry> entries)
    {
        Directory.CreateDirectory(LibraryFolder);
        // The manifest is written to a side file and then moved over the old one, so a failed
        // write leaves the previous manifest whole.
        var temp = ManifestPath + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, ManifestPath, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public static (string Name, string BundleId, string Version) ReadIpaMetadata(string ipaPath)
    {
        using var archive = ZipFile.OpenRead(ipaPath);
        // Only an Info.plist exactly two slashes deep matches, e.g. Payload/Demo.app/Info.plist; a
        // plist in a nested bundle under PlugIns is skipped.
        var plistEntry = archive.Entries.FirstOrDefault(e =>
            e.FullName.StartsWith("Payload/", StringComparison.OrdinalIgnoreCase) &&
            e.FullName.EndsWith(".app/Info.plist", StringComparison.OrdinalIgnoreCase) &&
            e.FullName.Count(c => c == '/') == 2)
            ?? throw new InvalidDataException("IPA is missing Payload/<App>.app/Info.plist.");
        // Caps the uncompressed size of the entry at 2,097,152 bytes before parsing.
        if (plistEntry.Length > 2 * 1024 * 1024) throw new InvalidDataException("The IPA metadata is unexpectedly large.");
        using var stream = plistEntry.Open();
        var parsed = PropertyListParser.Parse(stream);
        if (parsed is not NSDictionary plist) throw new InvalidDataException("Invalid IPA Info.plist.");
        static string? Get(string key, NSDictionary dictionary) => dictionary.ContainsKey(key) ? dictionary[key]?.ToString() : null;
        var bundleId = Get("CFBundleIdentifier", plist);
        if (string.IsNullOrWhiteSpace(bundleId)) throw new InvalidDataException("IPA is missing an application bundle ID.");
        // The name falls back from display name to bundle name to bundle ID; the version falls
        // back from short version to build version to Unknown.
        var name = Get("CFBundleDisplayName", plist) ?? Get("CFBundleName", plist) ?? bundleId;
        var version = Get("CFBundleShortVersionString", plist) ?? Get("CFBundleVersion", plist) ?? "Unknown";
        return (name, bundleId, version);
    }
}
