/*
 * Locates the external tools, which ship in the tools folder beside the executable.
 */
using System.IO;

namespace VallaNex;

public static class AppPaths
{
    public static string ToolsDirectory => Path.Combine(AppContext.BaseDirectory, "tools");

    public static string BackendExecutable => Path.Combine(ToolsDirectory, "signing-backend.exe");

    public static string PairingBackendExecutable => Path.Combine(ToolsDirectory, "pairing-backend.exe");

    public static string LibimobiledeviceDirectory => Path.Combine(ToolsDirectory, "libimobiledevice");
}
