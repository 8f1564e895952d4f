/*
 * One app installed on the device: display name, bundle ID, version and the scan that found it.
 */
namespace VallaNex;

public sealed record InstalledDeviceApp(
    string Name,
    string BundleId,
    string Version,
    string Source);
