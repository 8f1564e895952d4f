/*
 * One read of the connected device for the dashboard: identity, masked identifier, battery and
 * storage figures (null when not reported) and a status message.
 */
namespace VallaNex;

public sealed record DeviceDashboardInfo(
    bool Connected,
    string DeviceName,
    string ProductType,
    string IosVersion,
    string BuildVersion,
    string MaskedUdid,
    int? BatteryPercent,
    bool? IsCharging,
    long? StorageTotalBytes,
    long? StorageFreeBytes,
    string StatusMessage);
