/*
 * Lists the phone's installed apps next to their saved IPA matches and lets the user pick one to
 * prepare for a refresh. ScanAsync fetches candidates from the service into the candidates list.
 * Render rebuilds the card list from that list whenever the search text or the ready-only filter
 * changes. Each card's button runs PrepareAsync, which verifies or picks an IPA, checks the device
 * is still connected and asks for confirmation. It then stores the choice in the Selected*
 * properties and closes with a true dialog result. A shared busy flag keeps a scan and a
 * preparation from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfApplication = System.Windows.Application;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfGridLength = System.Windows.GridLength;
using WpfGridUnitType = System.Windows.GridUnitType;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfMessageBox = System.Windows.MessageBox;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfVisibility = System.Windows.Visibility;

namespace VallaNex;

public partial class RefreshManagerWindow : Window
{
    private readonly RefreshManagerService refreshService = new();

    /// <summary>
    /// Full, unfiltered scan result. Render only filters it and never changes it. Each scan
    /// replaces it whole, and a failed scan empties it.
    /// </summary>
    private List<RefreshCandidate> candidates = new();
    /// <summary>
    /// Set while a scan or a preparation runs. ScanAsync and PrepareAsync both return at once when
    /// it is already set, so a second click or a rescan during preparation is ignored.
    /// </summary>
    private bool busy;

    /// <summary>
    /// The four Selected* values stay null unless the user confirms in PrepareAsync. They are all
    /// set together just before DialogResult becomes true, so a caller should read them only after
    /// a true dialog result.
    /// </summary>
    public string SelectedIpaPath { get; private set; }
    public string SelectedAppName { get; private set; }
    public string SelectedBundleId { get; private set; }
    public string SelectedDeviceUdid { get; private set; }

    public RefreshManagerWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Scans once as soon as the window loads, so the list fills without the user pressing Rescan.
    /// </summary>
    private async void RefreshManagerWindow_Loaded(object sender, RoutedEventArgs routedEventArgs)
    {
        await ScanAsync();
    }

    private async void RescanButton_Click(object sender, RoutedEventArgs routedEventArgs)
    {
        await ScanAsync();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs textChangedEventArgs)
    {
        Render();
    }

    private void ReadyOnlyCheckBox_Changed(object sender, RoutedEventArgs routedEventArgs)
    {
        Render();
    }

    /// <summary>
    /// Returns without doing anything if busy. Otherwise it disables Rescan while it runs, and the
    /// finally block always re-enables it and re-renders, whether the scan succeeded or threw.
    /// </summary>
    private async Task ScanAsync()
    {
        if (busy)
        {
            return;
        }

        busy = true;
        RescanButton.IsEnabled = false;
        StatusText.Text = "Reading installed apps and matching saved IPA files…";

        try
        {
            candidates = (await refreshService.GetCandidatesAsync()).ToList();
            // Example: 12 installed apps, 3 of them with a saved IPA, show "3 ready / 12 installed
            // apps".
            SummaryText.Text =
                $"{candidates.Count(c => c.HasSavedIpa)} ready  /  {candidates.Count} installed apps";

            StatusText.Text =
                "An IPA match means identical bundle IDs, not a guarantee that refresh signing or app-data preservation will succeed.";
        }
        catch (Exception exception)
        {
            // Clearing the old list on failure makes Render show the no-apps message instead of
            // stale results from an earlier scan.
            candidates.Clear();
            SummaryText.Text = "Device scan unavailable";
            StatusText.Text = exception.Message + "  •  Unlock your iPhone, trust this computer, then rescan.";
        }
        finally
        {
            busy = false;
            RescanButton.IsEnabled = true;
            Render();
        }
    }

    private void Render()
    {
        // Skips rendering until all four named elements exist, since the filter handlers can call
        // Render before they are all assigned.
        if (AppsList == null || SearchBox == null ||
            ReadyOnlyCheckBox == null || EmptyText == null)
        {
            return;
        }

        AppsList.Children.Clear();

        string search = SearchBox.Text.Trim();
        bool readyOnly = ReadyOnlyCheckBox.IsChecked == true;

        // An item must pass both filters. Ready-only drops items without a saved IPA, and the
        // search matches the name or the bundle ID without regard to case. An empty search keeps
        // every item because Contains with an empty string is true. For example, "NOTE" matches an
        // app named "Notes".
        RefreshCandidate[] visible = candidates
            .Where(item => !readyOnly || item.HasSavedIpa)
            .Where(item =>
                item.App.Name.Contains(search, System.StringComparison.OrdinalIgnoreCase) ||
                item.App.BundleId.Contains(search, System.StringComparison.OrdinalIgnoreCase))
            .ToArray();

        EmptyText.Visibility = visible.Length == 0
            ? WpfVisibility.Visible
            : WpfVisibility.Collapsed;

        // The message tells apart a scan that found nothing from filters that hide every app.
        EmptyText.Text = candidates.Count == 0
            ? "No device apps were found. Connect and unlock the device, then rescan."
            : "No apps match these filters.";

        foreach (RefreshCandidate item in visible)
        {
            var card = new Border
            {
                Background = (WpfBrush)WpfApplication.Current.Resources["LiquidGlassCardFill"],
                BorderBrush = (WpfBrush)WpfApplication.Current.Resources["LiquidGlassStroke"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(15),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 9)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new WpfGridLength(1, WpfGridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The badge shows the name's first character in upper case. An app named "maps" shows
            // "M", and an empty name falls back to "A".
            var icon = new Border
            {
                Width = 43,
                Height = 43,
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(WpfColor.FromRgb(28, 60, 43)),
                Margin = new Thickness(0, 0, 13, 0),
                Child = new TextBlock
                {
                    Text = item.App.Name.Length > 0 ? item.App.Name[..1].ToUpperInvariant() : "A",
                    Foreground = new SolidColorBrush(WpfColor.FromRgb(121, 244, 176)),
                    FontSize = 19,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = WpfHorizontalAlignment.Center,
                    VerticalAlignment = WpfVerticalAlignment.Center
                }
            };
            grid.Children.Add(icon);

            var text = new StackPanel
            {
                VerticalAlignment = WpfVerticalAlignment.Center
            };
            text.Children.Add(new TextBlock
            {
                Text = item.App.Name,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            // The version is appended only when it is present, giving for example "com.example.app
            // •  v2.1".
            text.Children.Add(new TextBlock
            {
                Text = item.App.BundleId +
                       (string.IsNullOrWhiteSpace(item.App.Version)
                           ? ""
                           : "  •  v" + item.App.Version),
                FontSize = 11,
                Foreground = new SolidColorBrush(WpfColor.FromRgb(156, 156, 168)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 4, 0, 0)
            });
            // The count is the number of saved IPAs matched to this bundle ID. With more than one,
            // PrepareAsync goes through the library picker instead of verifying a single file
            // directly.
            text.Children.Add(new TextBlock
            {
                Text = item.HasSavedIpa
                    ? $"●  Saved IPA found ({item.SavedIpas.Count}) • Signing check required"
                    : "○  No matching IPA saved yet",
                FontSize = 10,
                Margin = new Thickness(0, 5, 0, 0),
                Foreground = item.HasSavedIpa
                    ? new SolidColorBrush(WpfColor.FromRgb(121, 244, 176))
                    : new SolidColorBrush(WpfColor.FromRgb(175, 175, 185))
            });

            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            var button = new Button
            {
                Content = item.HasSavedIpa ? "Prepare refresh" : "Find IPA",
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(12, 0, 0, 0),
                Foreground = item.HasSavedIpa
                    ? new SolidColorBrush(WpfColor.FromRgb(9, 24, 14))
                    : System.Windows.Media.Brushes.White,
                Background = item.HasSavedIpa
                    ? new SolidColorBrush(WpfColor.FromRgb(121, 244, 176))
                    : new SolidColorBrush(WpfColor.FromRgb(43, 43, 51)),
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = WpfVerticalAlignment.Center,
                ToolTip = "Verify a matching IPA and return to Home. No installation occurs yet."
            };
            // Each handler captures its own item, since a foreach variable is fresh on every pass,
            // so every button prepares the app shown on its own card.
            button.Click += async (_, _) => await PrepareAsync(item);
            Grid.SetColumn(button, 2);
            grid.Children.Add(button);

            card.Child = grid;
            AppsList.Children.Add(card);
        }
    }

    /// <summary>
    /// Turns one card's candidate into a confirmed selection. It picks and checks an IPA, confirms
    /// the device is present, asks the user, then sets the Selected* properties and closes. Every
    /// failure lands in the catch, and the window stays open.
    /// </summary>
    private async Task PrepareAsync(RefreshCandidate item)
    {
        if (busy)
        {
            return;
        }

        busy = true;
        RescanButton.IsEnabled = false;

        try
        {
            string ipaPath;

            // Exactly one saved IPA is verified against the installed bundle ID and used directly.
            // Zero (the "Find IPA" case) or several open the library dialog instead.
            if (item.SavedIpas.Count == 1)
            {
                LibraryIpaEntry saved = item.SavedIpas[0];
                StatusText.Text = "Verifying saved IPA integrity…";

                await RefreshManagerService.VerifyBeforeRefreshAsync(
                    saved,
                    item.App.BundleId);

                ipaPath = saved.FilePath;
            }
            else
            {
                // The library window receives the bundle ID and is owned by this window, so it
                // opens on top of it.
                var library = new IpaLibraryWindow(item.App.BundleId)
                {
                    Owner = this
                };

                ipaPath = library.ShowDialog() == true
                    ? library.SelectedIpaPath
                    : null;

                // A cancel or an empty selection ends preparation without an error. Busy stays set
                // through the rescan until the finally block clears it.
                if (string.IsNullOrWhiteSpace(ipaPath))
                {
                    // User may have imported a file in the library while this window was open.
                    await ScanAsyncAfterSelection();
                    return;
                }

                (_, string bundleId, _) =
                    IpaLibraryService.ReadIpaMetadata(ipaPath);

                // The bundle ID is read again from the chosen file and compared without regard to
                // case. An IPA for another app is rejected through the catch below.
                if (!bundleId.Equals(
                    item.App.BundleId,
                    System.StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "The selected IPA does not match the installed app.");
                }
            }

            // The device is looked up again here because it may have been unplugged since the
            // scan, and its UDID is what the caller receives.
            DeviceInfo device = new DeviceManager().GetConnectedDevice();

            if (device == null)
            {
                throw new InvalidOperationException(
                    "Your iPhone disconnected. Reconnect and retry.");
            }

            string confirmation =
                "Prepare " + item.App.Name + " for a refresh?\n\n" +
                "VallaNex will load the matching IPA in Home for Apple signing. Nothing will be installed until you press Sideload IPA.\n\n" +
                "IMPORTANT: App data might not survive reinstalling if the signing team, entitlements or app identity change. Back up important app data first.";

            // Any answer other than Yes, including closing the box, cancels and leaves the
            // Selected* properties unset.
            if (WpfMessageBox.Show(
                        this,
                        confirmation,
                        "Prepare App Refresh",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Warning) !=
                    System.Windows.MessageBoxResult.Yes)
            {
                StatusText.Text = "Refresh preparation cancelled.";
                return;
            }

            this.SelectedIpaPath = ipaPath;
            this.SelectedBundleId = item.App.BundleId;
            this.SelectedAppName = item.App.Name;
            this.SelectedDeviceUdid = device.Udid;

            // Setting DialogResult to true closes a window shown with ShowDialog and hands that
            // true result to the caller.
            DialogResult = true;
        }
        catch (Exception exception)
        {
            // Every failure shows in both the status line and a message box: verification,
            // metadata reading, a bundle mismatch or a missing device. The window stays open so
            // the user can retry.
            StatusText.Text = "Cannot prepare refresh: " + exception.Message;

            WpfMessageBox.Show(
                this,
                exception.Message,
                "Refresh preparation failed",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            busy = false;
            RescanButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Repeats the scan steps without the busy guard or a catch. It runs only inside PrepareAsync,
    /// which already holds busy and whose catch reports any failure thrown here.
    /// </summary>
    private async Task ScanAsyncAfterSelection()
    {
        candidates = (await refreshService.GetCandidatesAsync()).ToList();
        SummaryText.Text =
            $"{candidates.Count(c => c.HasSavedIpa)} ready  /  {candidates.Count} installed apps";

        StatusText.Text =
            "Library updated. Select an app to continue.";

        Render();
    }
}
