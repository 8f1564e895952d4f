/*
 * Holds account connection state and team identity; its text properties start as empty strings.
 */
namespace VallaNex;

public class AppleAccountInfo
{
    public bool IsConnected { get; set; }

    public string Status { get; set; } = "";

    public string Details { get; set; } = "";

    public string TeamName { get; set; } = "";

    public string TeamId { get; set; } = "";
}
