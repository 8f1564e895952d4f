/*
 * Loads and saves the user's settings as JSON in LocalApplicationData/VallaNex/settings.json. A
 * missing or unreadable file gives the defaults, so Load never throws.
 */
using System.IO;
using System.Text.Json;

namespace VallaNex;

public sealed class AppSettings
{
    public string LibimobiledevicePath { get; set; } = AppPaths.LibimobiledeviceDirectory;
}

public static class SettingsManager
{
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VallaNex",
        "settings.json");

    public static AppSettings Load()
    {
        try
        {
            var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath));
            if (settings is not null && !string.IsNullOrWhiteSpace(settings.LibimobiledevicePath))
            {
                return settings;
            }
        }
        catch
        {
            // A missing or broken file falls back to the defaults below.
        }

        return new AppSettings();
    }

    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}
