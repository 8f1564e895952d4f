/*
 * Checks the services that read the connected test device: the dashboard, the installed-app scan,
 * refresh candidates and DeviceManager. The "device" collection makes xUnit run these tests one
 * after another with the other classes that share the device. Tests that change the device scope a
 * SimulatedDevice with using, so its Dispose runs at the end of the test.
 */
namespace VallaNex.Tests;

[Collection("device")]
public class DeviceLayerTests
{
    [Fact]
    public async Task Dashboard_reads_the_connected_device()
    {
        var info = await new DeviceDashboardService().ReadAsync();

        Assert.True(info.Connected);
        Assert.Equal(("Test iPhone", "iPhone14,2", "17.5", "21F79"), (info.DeviceName, info.ProductType, info.IosVersion, info.BuildVersion));
        // The UDID is shown only as four bullets followed by its last characters.
        Assert.Equal("•••• 4E5F60", info.MaskedUdid);
        Assert.Equal((85, true), (info.BatteryPercent, info.IsCharging));
        Assert.Equal((128000000000L, 32000000000L), (info.StorageTotalBytes, info.StorageFreeBytes));
    }

    [Fact]
    public async Task Dashboard_is_offline_without_a_device_and_drops_free_storage_above_total()
    {
        using var device = new SimulatedDevice();
        // Edits the device data so that free storage (256 GB) exceeds the 128 GB total. The
        // dashboard must then report free storage as null and keep the total.
        device.Edit(json => json.Replace("\"32000000000\"", "\"256000000000\""));
        var info = await new DeviceDashboardService().ReadAsync();
        Assert.Equal((128000000000L, (long?)null), (info.StorageTotalBytes, info.StorageFreeBytes));

        device.Disconnect();
        var offline = await new DeviceDashboardService().ReadAsync();
        Assert.False(offline.Connected);
        Assert.Contains("No iPhone", offline.StatusMessage);
    }

    [Fact]
    public async Task Installed_apps_are_listed_from_the_device_and_no_device_throws()
    {
        var apps = await new InstalledAppsService().ScanAsync();

        Assert.Contains(new InstalledDeviceApp("SideStore", "com.sidestore.SideStore", "0.6.2", "Device scan"), apps);
        // A name containing a comma must come through whole.
        Assert.Contains(new InstalledDeviceApp("Notes, Plus", "com.example.notes", "2.1", "Device scan"), apps);

        using var device = new SimulatedDevice();
        device.Disconnect();
        await Assert.ThrowsAsync<InvalidOperationException>(() => new InstalledAppsService().ScanAsync());
    }

    [Fact]
    public async Task Refresh_candidates_pair_device_apps_with_saved_ipas_newest_first()
    {
        var library = new IpaLibraryService();
        // The two imports differ only in the case of their bundle ID and both still pair with the
        // device app, so the match ignores case.
        var older = await library.ImportAsync(TestEnvironment.MakeIpa(("CFBundleIdentifier", "COM.SIDESTORE.SIDESTORE"), ("CFBundleVersion", "1")));
        var newer = await library.ImportAsync(TestEnvironment.MakeIpa(("CFBundleIdentifier", "com.sidestore.sidestore"), ("CFBundleVersion", "2")));
        try
        {
            var candidates = await new RefreshManagerService().GetCandidatesAsync();

            Assert.Equal(["SideStore", "Notes, Plus"], candidates.Select(c => c.App.Name));
            // The later, version-2 copy must come before the version-1 copy.
            Assert.Equal([newer, older], candidates[0].SavedIpas);
            // A device app with no saved IPA is still listed as a candidate.
            Assert.False(candidates[1].HasSavedIpa);
        }
        finally
        {
            // Both imports are removed by hash even when an assertion fails, so later tests don't
            // see them in the library.
            await library.RemoveAsync(older.Sha256);
            await library.RemoveAsync(newer.Sha256);
        }
    }

    [Fact]
    public void Device_manager_returns_the_connected_device_or_null()
    {
        var found = new DeviceManager().GetConnectedDevice();

        Assert.NotNull(found);
        Assert.Equal((SimulatedDevice.Udid, "Test iPhone", "17.5", "iPhone14,2"), (found.Udid, found.Name, found.iOSVersion, found.ProductType));

        using var device = new SimulatedDevice();
        device.Disconnect();
        Assert.Null(new DeviceManager().GetConnectedDevice());
    }
}
