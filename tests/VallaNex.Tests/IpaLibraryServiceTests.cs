/*
 * Covers IpaLibraryService import, listing, removal and metadata reading. The test IPAs come from
 * TestEnvironment.MakeIpa, which builds them from Info.plist key/value pairs.
 */
using System.IO;

namespace VallaNex.Tests;

public class IpaLibraryServiceTests
{
    private readonly IpaLibraryService library = new();

    [Fact]
    public async Task Import_copies_under_hash_lists_once_and_remove_deletes()
    {
        var ipa = TestEnvironment.MakeIpa(("CFBundleIdentifier", "com.test.import"), ("CFBundleDisplayName", "Importer"), ("CFBundleShortVersionString", "1.4"));

        var entry = await library.ImportAsync(ipa);
        var again = await library.ImportAsync(ipa);

        // The copy is stored under LibraryFolder with its SHA-256 as the file name, and its bytes
        // match the source.
        Assert.Equal(Path.Combine(IpaLibraryService.LibraryFolder, entry.Sha256 + ".ipa"), entry.FilePath);
        Assert.Equal(File.ReadAllBytes(ipa), File.ReadAllBytes(entry.FilePath));
        // Importing the same file again returns an equal entry, and the listing still holds
        // exactly one copy.
        Assert.Equal(entry, again);
        var listed = Assert.Single(await library.ListAsync(), e => e.BundleId == "com.test.import");
        Assert.Equal(("Importer", "1.4"), (listed.Name, listed.Version));

        await library.RemoveAsync(entry.Sha256);

        Assert.False(File.Exists(entry.FilePath));
        Assert.DoesNotContain(await library.ListAsync(), e => e.BundleId == "com.test.import");
    }

    [Fact]
    public async Task Import_refuses_an_ipa_without_info_plist_or_bundle_id()
    {
        // First an IPA with no keys at all, then one with a name but no CFBundleIdentifier. Both
        // are refused with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => library.ImportAsync(TestEnvironment.MakeIpa()));
        await Assert.ThrowsAsync<InvalidDataException>(() => library.ImportAsync(TestEnvironment.MakeIpa(("CFBundleName", "Nameless"))));
    }

    [Fact]
    public void Display_name_falls_back_to_bundle_name_then_bundle_id()
    {
        // With no CFBundleDisplayName the name comes from CFBundleName. With neither, the bundle
        // ID is used.
        Assert.Equal("Bundle", IpaLibraryService.ReadIpaMetadata(TestEnvironment.MakeIpa(("CFBundleIdentifier", "com.test.a"), ("CFBundleName", "Bundle"))).Name);
        Assert.Equal("com.test.b", IpaLibraryService.ReadIpaMetadata(TestEnvironment.MakeIpa(("CFBundleIdentifier", "com.test.b"))).Name);
    }
}
