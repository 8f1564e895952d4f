/*
 * Holds a device's identifier, name, OS version and model, each defaulting to empty.
 */
namespace VallaNex;

public class DeviceInfo
{
    public string Udid { get; set; } = "";
    public string Name { get; set; } = "";
    public string iOSVersion { get; set; } = "";
    public string ProductType { get; set; } = "";
}
