/*
 * Finds the connected device through libimobiledevice for callers on the UI thread: its UDID,
 * name, iOS version and model, or null when the tools are missing, no device is connected or the
 * read fails.
 */
using System.IO;

namespace VallaNex;

public sealed class DeviceManager
{
    /// <summary>
    /// Blocks until the read ends; the work runs on the thread pool, so a caller on the UI thread
    /// never waits on a continuation that needs that thread.
    /// </summary>
    public DeviceInfo? GetConnectedDevice() => Task.Run(ReadConnectedDeviceAsync).GetAwaiter().GetResult();

    private static async Task<DeviceInfo?> ReadConnectedDeviceAsync()
    {
        var folder = SettingsManager.Load().LibimobiledevicePath;
        var info = Path.Combine(folder, "ideviceinfo.exe");
        var udid = File.Exists(info) ? await ReadFirstUdidAsync(folder, CancellationToken.None) : null;
        if (udid is null || await DeviceDashboardService.RunAsync(info, ["-u", udid], CancellationToken.None) is not { } details)
        {
            return null;
        }

        var values = DeviceDashboardService.ParseOutput(details);
        return new DeviceInfo
        {
            Udid = udid,
            Name = DeviceDashboardService.FindValue(values, "DeviceName") ?? "",
            iOSVersion = DeviceDashboardService.FindValue(values, "ProductVersion") ?? "",
            ProductType = DeviceDashboardService.FindValue(values, "ProductType") ?? ""
        };
    }

    /// <summary>
    /// The first UDID that idevice_id lists, or null when the tool is missing or lists none.
    /// </summary>
    internal static async Task<string?> ReadFirstUdidAsync(string toolsFolder, CancellationToken cancellationToken)
    {
        var lister = Path.Combine(toolsFolder, "idevice_id.exe");
        var ids = File.Exists(lister) ? await DeviceDashboardService.RunAsync(lister, ["-l"], cancellationToken) : null;
        return ids?.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault())
            .FirstOrDefault(id => !string.IsNullOrWhiteSpace(id));
    }
}
