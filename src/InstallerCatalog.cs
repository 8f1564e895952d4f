/*
 * Data shapes for an installer catalog read from JSON. An envelope holds the apps array, and each
 * entry maps its camel-case JSON keys to properties. A separate resolved-download type pairs a
 * catalog entry with a concrete version, file name and URL.
 */
using System.Text.Json.Serialization;

namespace VallaNex;

public sealed class InstallerCatalogItem
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    /// <summary>
    /// Entries with no category field get "Sideloading" instead of an empty string.
    /// </summary>
    [JsonPropertyName("category")]
    public string Category { get; set; } = "Sideloading";

    [JsonPropertyName("repository")]
    public string Repository { get; set; } = "";

    [JsonPropertyName("assetName")]
    public string AssetName { get; set; } = "";

    [JsonPropertyName("website")]
    public string Website { get; set; } = "";

    [JsonPropertyName("notes")]
    public string Notes { get; set; } = "";

    [JsonPropertyName("featured")]
    public bool Featured { get; set; }
}

public sealed class InstallerCatalogEnvelope
{
    [JsonPropertyName("apps")]
    public List<InstallerCatalogItem> Apps { get; set; } = [];
}

public sealed class InstallerResolvedDownload
{
    public required InstallerCatalogItem App { get; init; }
    public required string Version { get; init; }
    public required string FileName { get; init; }
    public required string DownloadUrl { get; init; }
    /// <summary>
    /// Optional. SizeBytes stays 0 when it is not set.
    /// </summary>
    public string? Sha256 { get; init; }
    public long SizeBytes { get; init; }
}
