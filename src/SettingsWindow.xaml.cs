/*
 * The settings window: the libimobiledevice folder, saved with SettingsManager, and a safe
 * diagnostics summary copied to the clipboard.
 */
using System.Windows;

namespace VallaNex;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Set by the constructor and passed to DiagnosticsService.Build each time the diagnostics are
    /// copied.
    /// </summary>
    private readonly bool appleAccountConnected;

    public SettingsWindow(bool appleAccountConnected)
    {
        this.appleAccountConnected = appleAccountConnected;
        // InitializeComponent must run first, because it creates ToolsFolderBox and the other
        // named controls. Load returns the defaults instead of throwing when no settings file
        // exists.
        InitializeComponent();
        ToolsFolderBox.Text = SettingsManager.Load().LibimobiledevicePath;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var folder = ToolsFolderBox.Text.Trim();
        // Trim turns a whitespace-only entry into an empty string, so it is refused here as well.
        if (folder.Length == 0)
        {
            StatusText.Text = "Enter the folder that holds the device tools.";
            return;
        }

        // Save can throw while creating the folder or writing the file. The failure becomes status
        // text instead of escaping the click handler.
        try
        {
            var settings = SettingsManager.Load();
            settings.LibimobiledevicePath = folder;
            SettingsManager.Save(settings);
            StatusText.Text = "Tools folder saved.";
        }
        catch (Exception exception)
        {
            StatusText.Text = "Could not save the settings: " + exception.Message;
        }
    }

    private void CopyDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        // GetConnectedDevice returns null when no device is attached, and the summary is built
        // fresh on every click.
        DiagnosticsText.Text = DiagnosticsService.Build(new DeviceManager().GetConnectedDevice(), appleAccountConnected);
        Clipboard.SetText(DiagnosticsText.Text);
        StatusText.Text = "Diagnostics copied to the clipboard.";
    }
}
