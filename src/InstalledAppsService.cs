/*
 * Lists the apps installed on the connected device through libimobiledevice: the first UDID from
 * idevice_id, then ideviceinstaller's CSV listing. Missing tools, no device and a failed listing
 * each throw InvalidOperationException with a plain message.
 */
using System.IO;
using System.Text;

namespace VallaNex;

public sealed class InstalledAppsService
{
    public async Task<IReadOnlyList<InstalledDeviceApp>> ScanAsync(CancellationToken cancellationToken = default)
    {
        var folder = SettingsManager.Load().LibimobiledevicePath;
        var installer = Path.Combine(folder, "ideviceinstaller.exe");
        if (!File.Exists(installer) || !File.Exists(Path.Combine(folder, "idevice_id.exe")))
        {
            throw new InvalidOperationException("The device tools could not be found. Check Settings → Tools.");
        }

        var udid = await DeviceManager.ReadFirstUdidAsync(folder, cancellationToken)
            ?? throw new InvalidOperationException("No iPhone or iPad detected. Connect, unlock and trust this computer.");
        var listing = await DeviceDashboardService.RunAsync(installer, ["-u", udid, "-l"], cancellationToken)
            ?? throw new InvalidOperationException("The installed apps could not be listed. Unlock the device and trust this computer.");

        return listing
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(SplitCsv)
            .Where(fields => fields[0].Length > 0 && !fields[0].Equals("CFBundleIdentifier", StringComparison.OrdinalIgnoreCase))
            .Select(fields =>
            {
                var version = fields.ElementAtOrDefault(1) ?? "";
                var name = fields.ElementAtOrDefault(2);
                return new InstalledDeviceApp(string.IsNullOrWhiteSpace(name) ? fields[0] : name, fields[0], version, "Device scan");
            })
            .ToArray();
    }

    /// <summary>
    /// Splits one CSV line at commas outside double quotes, dropping the quotes and trimming each
    /// field, so `com.a, "1.2", "Notes, Plus"` gives com.a, 1.2 and Notes, Plus.
    /// </summary>
    private static List<string> SplitCsv(string line)
    {
        var fields = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        foreach (var c in line)
        {
            if (c == '"')
            {
                quoted = !quoted;
            }
            else if (c == ',' && !quoted)
            {
                fields.Add(field.ToString().Trim());
                field.Clear();
            }
            else
            {
                field.Append(c);
            }
        }
        fields.Add(field.ToString().Trim());
        return fields;
    }
}
