/*
 * Pairs each app found on the device with saved IPA entries that have the same bundle ID, and
 * checks a chosen entry before it is used for a refresh. GetCandidatesAsync scans the device and
 * the library, then groups the saved entries by bundle ID, ignoring case, newest first.
 * VerifyBeforeRefreshAsync checks, in order, the recorded bundle ID, that the file exists, its
 * SHA-256 hash, and the bundle ID read from the file, and it throws on the first mismatch.
 */
using System.IO;
using System.Security.Cryptography;

namespace VallaNex;

public sealed record RefreshCandidate(
    InstalledDeviceApp App,
    IReadOnlyList<LibraryIpaEntry> SavedIpas)
{
    public bool HasSavedIpa => SavedIpas.Count > 0;

    public bool HasMultipleVersions => SavedIpas.Count > 1;
}

public sealed class RefreshManagerService
{
    private readonly InstalledAppsService installed = new();
    private readonly IpaLibraryService library = new();

    public async Task<IReadOnlyList<RefreshCandidate>> GetCandidatesAsync()
    {
        var deviceApps = await installed.ScanAsync();
        var savedIpas = await library.ListAsync();
        // Both the grouping and the dictionary ignore case, so "com.App" and "com.app" share one
        // list. Each list is ordered by ImportedUtc descending, so index 0 is the newest import.
        var byBundle = savedIpas
            .GroupBy(
                item => item.BundleId,
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group
                    .OrderByDescending(item => item.ImportedUtc)
                    .ToArray(),
                StringComparer.OrdinalIgnoreCase);

        // Apps with blank bundle IDs are dropped, and only the first app for each bundle ID is
        // kept. Candidates with saved IPAs sort ahead, because true comes before false in
        // descending order, and ties are then sorted by name.
        return deviceApps
            .Where(app => !string.IsNullOrWhiteSpace(app.BundleId))
            .GroupBy(
            app => app.BundleId,
            StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Select(app => new RefreshCandidate(
                app,
                byBundle.TryGetValue(app.BundleId, out var entries) ? entries : Array.Empty<LibraryIpaEntry>()))
            .OrderByDescending(candidate => candidate.HasSavedIpa)
            .ThenBy(candidate => candidate.App.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static async Task VerifyBeforeRefreshAsync(
        LibraryIpaEntry saved,
        string installedBundleId,
        CancellationToken cancellationToken = default)
    {
        if (!saved.BundleId.Equals(
            installedBundleId,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "The saved IPA bundle ID does not match the installed app.");
        }

        var expectedFile = Path.Combine(
            IpaLibraryService.LibraryFolder,
            saved.Sha256 + ".ipa");
        if (!File.Exists(expectedFile))
            throw new FileNotFoundException(
                "The saved IPA is missing. Import it again.");

        await using var stream = File.OpenRead(expectedFile);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        // ToHexString produces uppercase hex, so the comparison ignores case to accept a lowercase
        // stored hash.
        if (!Convert.ToHexString(hash).Equals(
            saved.Sha256,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The saved IPA has changed. Remove it and import it again.");
        }

        var metadata = IpaLibraryService.ReadIpaMetadata(expectedFile);
        if (!metadata.BundleId.Equals(
            installedBundleId,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The IPA's actual bundle ID does not match the installed app.");
        }
    }
}
