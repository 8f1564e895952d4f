/*
 * One IPA saved in the local library: its SHA-256, app identity, size and import time as stored in
 * library.json. FilePath is derived from the hash and is not written to the manifest.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace VallaNex;

public sealed record LibraryIpaEntry(
    string Sha256,
    string Name,
    string BundleId,
    string Version,
    long SizeBytes,
    DateTime ImportedUtc)
{
    [JsonIgnore]
    public string FilePath => Path.Combine(IpaLibraryService.LibraryFolder, Sha256 + ".ipa");
}
