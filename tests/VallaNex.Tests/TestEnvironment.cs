/*
 * Test set-up shared by every test: before any service runs, LocalApplicationData points at a
 * fresh temporary folder, and the simulated device can be disconnected or reset.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using Claunia.PropertyList;

// The services share one data folder and one simulated device, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VallaNex.Tests;

internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void PointDataFolderAtTemp()
    {
        var folder = Path.Combine(Path.GetTempPath(), "vallanex-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }

    /// <summary>
    /// Writes an IPA holding Payload/<App>.app/Info.plist with the given keys (none: no plist).
    /// </summary>
    internal static string MakeIpa(params (string Key, string Value)[] keys)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ipa");
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        archive.CreateEntry("Payload/Example.app/Example");
        if (keys.Length > 0)
        {
            var plist = new NSDictionary();
            foreach (var (key, value) in keys)
            {
                plist.Add(key, value);
            }
            using var writer = new StreamWriter(archive.CreateEntry("Payload/Example.app/Info.plist").Open());
            writer.Write(plist.ToXmlPropertyList());
        }
        return path;
    }
}

/// <summary>
/// The simulated device in tools/device.json; disposing puts it back as it was.
/// </summary>
internal sealed class SimulatedDevice : IDisposable
{
    internal const string Udid = "00008110-000A1B2C3D4E5F60";
    private static readonly string DeviceFile = Path.Combine(AppContext.BaseDirectory, "tools", "device.json");
    private readonly string original = File.ReadAllText(DeviceFile);

    internal void Disconnect() => File.Delete(DeviceFile);

    internal void Edit(Func<string, string> change) => File.WriteAllText(DeviceFile, change(original));

    public void Dispose() => File.WriteAllText(DeviceFile, original);
}

[CollectionDefinition("device")]
public sealed class DeviceCollection;
