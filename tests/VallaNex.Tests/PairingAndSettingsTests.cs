/*
 * Checks the pairing scan with and without a device or backend, and the settings round trip with
 * its fallback to the default tools folder.
 */
using System.IO;

namespace VallaNex.Tests;

[Collection("device")]
public class PairingAndSettingsTests
{
    [Fact]
    public async Task Pairing_scan_lists_the_device_apps_with_their_paths()
    {
        var result = await new PairingManager().ScanAsync();

        // The error text is the failure message, so a failing run shows what the backend reported.
        Assert.True(result.Success, result.Error);
        var sidestore = Assert.Single(result.Apps, app => app.BundleId == "com.sidestore.SideStore");
        Assert.Equal("SideStore", sidestore.Name);
        Assert.StartsWith("/private/var/mobile/Containers/Data/Application/", sidestore.Path);
    }

    [Fact]
    public async Task Pairing_scan_fails_without_a_device_or_a_backend()
    {
        using (var device = new SimulatedDevice())
        {
            device.Disconnect();
            var noDevice = await new PairingManager().ScanAsync();
            Assert.False(noDevice.Success);
            Assert.Contains("No device connected", noDevice.Error);
        }

        var backend = AppPaths.PairingBackendExecutable;
        // Moving the backend aside makes ScanAsync's File.Exists check fail. The finally block
        // puts it back for the other tests in the collection.
        File.Move(backend, backend + ".moved");
        try
        {
            Assert.False((await new PairingManager().ScanAsync()).Success);
        }
        finally
        {
            File.Move(backend + ".moved", backend);
        }
    }

    [Fact]
    public void Settings_load_back_and_fall_back_to_the_default_folder()
    {
        // This is the same path SettingsManager reads and writes.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VallaNex", "settings.json");
        try
        {
            SettingsManager.Save(new AppSettings { LibimobiledevicePath = "/opt/tools" });
            Assert.Equal("/opt/tools", SettingsManager.Load().LibimobiledevicePath);

            // Unparsable JSON is caught inside Load and gives the defaults.
            File.WriteAllText(file, "{ broken");
            Assert.Equal(AppPaths.LibimobiledeviceDirectory, SettingsManager.Load().LibimobiledevicePath);

            File.Delete(file);
            Assert.Equal(AppPaths.LibimobiledeviceDirectory, SettingsManager.Load().LibimobiledevicePath);
        }
        finally
        {
            // File.Delete doesn't throw when the file is already gone.
            File.Delete(file);
        }
    }
}
