/*
 * Builds a plain-text support summary from the app version, the OS and device presence, plus
 * whether three tool files exist. Device fields pass through Clean, and the identifier and device
 * name are never written.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace VallaNex;

public static class DiagnosticsService
{
    public static string Build(DeviceInfo? device,bool appleAccountConnected)
    {
        var version=typeof(MainWindow).Assembly.GetName().Version;
        var output=new StringBuilder();
        output.AppendLine("VallaNex - Safe Diagnostics");
        output.AppendLine("Generated (UTC): "+DateTime.UtcNow.ToString("u"));
        // Only the major, minor and build parts are shown; the revision is dropped.
        output.AppendLine("Application: "+(version is null?"Unknown":$"v{version.Major}.{version.Minor}.{version.Build}"));
        output.AppendLine("OS: Windows "+Environment.OSVersion.Version?.ToString());
        output.AppendLine("Device: "+(device is null?"Not detected":"Connected"));
        if(device is not null)
        {
            output.AppendLine("Hardware model: "+Clean(device.ProductType));
            output.AppendLine("iOS version: "+Clean(device.iOSVersion));
        }
        output.AppendLine("Apple Account: "+(appleAccountConnected?"Connected":"Not connected"));
        output.AppendLine("Signing backend present: "+File.Exists(AppPaths.BackendExecutable));
        output.AppendLine("Pairing backend present: "+File.Exists(AppPaths.PairingBackendExecutable));
        output.AppendLine("USB device tool present: "+File.Exists(Path.Combine(AppPaths.LibimobiledeviceDirectory,"ideviceinfo.exe")));
        output.AppendLine("No identifying details, error logs, filenames or credentials included.");
        return output.ToString();
    }
    /// <summary>
    /// Keeps letters, digits, dots, hyphens and underscores, up to 80 characters, so "iPhone14,2"
    /// becomes "iPhone142"; null gives "Unknown".
    /// </summary>
    private static string Clean(string? value)=>new((value??"Unknown").Where(c=>char.IsLetterOrDigit(c)||c is '.'or'-'or'_').Take(80).ToArray());
}
