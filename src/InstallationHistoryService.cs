/*
 * Keeps the privacy-safe installation history in LocalApplicationData/VallaNex/history.json: the
 * app's name, the result and the time of each outcome, never paths, identifiers or accounts.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VallaNex;

public sealed record InstallationHistoryEntry(DateTime RecordedUtc, string AppName, string Result)
{
    /// <summary>
    /// Computed from RecordedUtc on each read, so it stays out of the JSON. It shows the time in
    /// the local zone in the short general format.
    /// </summary>
    [JsonIgnore]
    public string DisplayTime => RecordedUtc.ToLocalTime().ToString("g");
}

public static class InstallationHistoryService
{
    /// <summary>
    /// One permit serialises reads and writes within this process, so two RecordAsync calls can't
    /// both read the same list and drop each other's entry.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static string HistoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VallaNex",
        "history.json");

    /// <summary>
    /// The recorded outcomes, newest first; none when nothing is recorded yet.
    /// </summary>
    public static async Task<IReadOnlyList<InstallationHistoryEntry>> ReadAsync()
    {
        await Gate.WaitAsync();
        try
        {
            // The file keeps entries in append order, and they are sorted only here.
            return (await ReadEntriesAsync()).OrderByDescending(entry => entry.RecordedUtc).ToArray();
        }
        finally
        {
            Gate.Release();
        }
    }

    public static async Task RecordAsync(string appName, string result)
    {
        await Gate.WaitAsync();
        try
        {
            var entries = await ReadEntriesAsync();
            entries.Add(new InstallationHistoryEntry(DateTime.UtcNow, appName, result));
            // Before the first record the folder may not exist. CreateDirectory does nothing when
            // it already does.
            Directory.CreateDirectory(Path.GetDirectoryName(HistoryPath)!);
            await File.WriteAllTextAsync(HistoryPath, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// A missing file or a file holding JSON null gives an empty list. Malformed JSON throws to the
    /// caller while the gate is still held, and the finally releases it.
    /// </summary>
    private static async Task<List<InstallationHistoryEntry>> ReadEntriesAsync() =>
        File.Exists(HistoryPath)
            ? JsonSerializer.Deserialize<List<InstallationHistoryEntry>>(await File.ReadAllTextAsync(HistoryPath)) ?? []
            : [];
}
