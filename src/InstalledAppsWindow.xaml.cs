/*
 * Lists the apps installed on a connected iPhone, lets the user filter them and add icon artwork,
 * and returns a chosen IPA path for reinstalling one of them. RefreshAsync fills the shared apps
 * list from the primary inventory service. If that throws, it uses a pairing scan narrowed to two
 * app names instead, then removes duplicates and sorts the list. RenderApps rebuilds every row
 * from apps, the search text and artworkCache, so each change to any of these is followed by a
 * call to it. Picking an IPA through either row button sets the three Reinstall properties and
 * then DialogResult, and callers read the properties after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VallaNex;

public partial class InstalledAppsWindow : Window
{
    private readonly InstalledAppsService appService = new();
    private readonly PairingManager pairingManager = new();
    /// <summary>
    /// Current inventory after deduplication and sorting. It is replaced on each refresh and read
    /// by RenderApps and the artwork lookup.
    /// </summary>
    private List<InstalledDeviceApp> apps = [];
    /// <summary>
    /// Stops refreshes from overlapping and blocks artwork lookup while a scan is running. It is
    /// reset in RefreshAsync's finally block.
    /// </summary>
    private bool isScanning;
    private readonly AppArtworkService artworkService = new();
    /// <summary>
    /// Keyed by bundle ID ignoring case, which matches the grouping in RefreshAsync. Only non-null
    /// lookup results are stored, so apps with no match are looked up again on the next button
    /// press.
    /// </summary>
    private readonly Dictionary<string, BitmapImage?> artworkCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set together with the two properties below just before DialogResult is set. It stays null
    /// when the window closes without a selection.
    /// </summary>
    public string? ReinstallIpaPath { get; private set; }
    public string? ReinstallBundleId { get; private set; }
    public string? ReinstallAppName { get; private set; }

    public InstalledAppsWindow()
    {
        InitializeComponent();
    }

    private async void InstalledAppsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private async void ArtworkButton_Click(object sender, RoutedEventArgs e)
    {
        // There is nothing to look up with an empty list, and a running scan may replace apps
        // partway through.
        if (isScanning || apps.Count == 0)
            return;

        ArtworkButton.IsEnabled = false;

        try
        {
            var checkedCount = 0;
            var matched = 0;
            // Limits artwork lookups to four at a time. Each task waits for a slot before calling
            // the service and frees it in finally, even when the lookup throws.
            using var throttler = new SemaphoreSlim(4);

            // Skips bundle IDs that are already cached, so repeated presses only query apps that
            // have no match yet.
            var targets = apps
                .Where(a => !artworkCache.ContainsKey(a.BundleId))
                .ToList();
            // ToList starts every task at once, so the semaphore, not the loop, decides how many
            // run together.
            var requests = targets
                .Select(async app =>
                {
                    await throttler.WaitAsync();
                    try
                    {
                        return (App: app, Image: await artworkService.LookupAsync(app.BundleId));
                    }
                    finally
                    {
                        throttler.Release();
                    }
                })
                .ToList();

            // Results are awaited in list order, so the progress text advances in that order even
            // when later lookups finish first. For example, with 10 targets it reads 1/10 up to
            // 10/10.
            foreach (var request in requests)
            {
                var result = await request;
                checkedCount++;

                if (result.Image is not null)
                {
                    artworkCache[result.App.BundleId] = result.Image;
                    matched++;
                }

                StatusText.Text = $"Looking up artwork: {checkedCount}/{targets.Count} checked...";
            }

            // Re-renders once after all results instead of once per result.
            RenderApps();
            StatusText.Text = $"Artwork lookup finished: {matched} new matching icons. Other apps keep initials.";
        }
        catch (Exception error)
        {
            // The first lookup that throws ends the loop here. Icons cached before it stay in the
            // cache but are not shown until RenderApps runs again.
            StatusText.Text = "Artwork lookup stopped: " + error.Message;
        }
        finally
        {
            ArtworkButton.IsEnabled = true;
        }
    }

    private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        RenderApps();
    }

    private async Task RefreshAsync()
    {
        // A second click, or the load event during a scan, returns at once instead of queuing
        // another scan.
        if (isScanning)
            return;

        isScanning = true;
        RefreshButton.IsEnabled = false;
        StatusText.Text = "Reading installed apps from your iPhone...";
        ConnectionText.Text = "Scanning";
        EmptyText.Visibility = Visibility.Collapsed;

        try
        {
            try
            {
                apps = (await appService.ScanAsync()).ToList();
                StatusText.Text = "Device inventory loaded. Search by app name or bundle ID.";
            }
            catch (Exception primaryError)
            {
                // This fallback runs only when the primary scan throws. If the pairing scan also
                // fails, both messages are combined and thrown to the outer catch, with the
                // primary error kept as the inner exception.
                var pairing = await pairingManager.ScanAsync();

                if (!pairing.Success)
                    throw new InvalidOperationException(primaryError.Message + " Pairing scan: " + pairing.Error, primaryError);

                // Keeps only entries named SideStore or LiveContainer, in any case. Each gets an
                // empty version and "Pairing scanner" as its fourth field.
                apps = pairing.Apps
                    .Where(a => a.Name.Equals("SideStore", StringComparison.OrdinalIgnoreCase) ||
                                a.Name.Equals("LiveContainer", StringComparison.OrdinalIgnoreCase))
                    .Select(a => new InstalledDeviceApp(a.Name, a.BundleId, "", "Pairing scanner"))
                    .ToList();

                // The status still shows the primary error, so the user knows the list is partial.
                StatusText.Text = "Limited scan: " + primaryError.Message;
            }

            // Keeps the first entry for each bundle ID ignoring case, then sorts by name ignoring
            // case. For example, "com.a.App" and "com.a.app" collapse into whichever came first.
            apps = apps
                .GroupBy(a => a.BundleId, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            ConnectionText.Text = "Connected";
            CountText.Text = $"{apps.Count} apps found";
            RenderApps();
        }
        catch (Exception error)
        {
            // Clears the list so a failed refresh no longer shows apps from the previous scan.
            apps.Clear();
            CountText.Text = "— apps";
            ConnectionText.Text = "Unavailable";
            StatusText.Text = "Unable to scan device: " + error.Message;
            RenderApps();
        }
        finally
        {
            RefreshButton.IsEnabled = true;
            isScanning = false;
        }
    }

    private void RenderApps()
    {
        // TextChanged can fire during InitializeComponent, before these named elements are set, so
        // rendering is skipped until they exist.
        if (AppsList is null || EmptyText is null || SearchBox is null)
            return;

        AppsList.Children.Clear();
        // An empty query matches every app, because Contains with an empty string is true.
        var query = SearchBox.Text.Trim();
        var filtered = apps.Where(a =>
            a.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            a.BundleId.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();

        EmptyText.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Tells an empty inventory apart from a search that has no hits.
        EmptyText.Text = apps.Count == 0 ? "No installed apps detected." : "No apps match your search.";

        foreach (var app in filtered)
        {
            var row = new System.Windows.Controls.Border
            {
                Background = (System.Windows.Media.Brush)Application.Current.Resources["LiquidGlassCardFill"],
                BorderBrush = (System.Windows.Media.Brush)Application.Current.Resources["LiquidGlassStroke"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(15),
                Margin = new Thickness(0, 0, 0, 10)
            };

            var grid = new System.Windows.Controls.Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

            var iconBorder = new System.Windows.Controls.Border
            {
                Width = 45,
                Height = 45,
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(Color.FromRgb(31, 64, 47)),
                Margin = new Thickness(0, 0, 14, 0)
            };

            // The default icon is the first letter of the name in uppercase, or "A" when the name
            // is empty. The cached image below replaces it when one exists.
            iconBorder.Child = new System.Windows.Controls.TextBlock
            {
                Text = (app.Name.Length > 0 ? app.Name[..1] : "A").ToUpperInvariant(),
                FontSize = 19,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(119, 239, 165)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // A cached entry always holds an image, because only successful lookups are stored.
            if (artworkCache.TryGetValue(app.BundleId, out var icon))
            {
                iconBorder.Child = new System.Windows.Controls.Image
                {
                    Source = icon,
                    Width = 45,
                    Height = 45,
                    Stretch = Stretch.UniformToFill
                };

                // Keeps the image inside the border's 45 by 45 area.
                iconBorder.ClipToBounds = true;
            }

            grid.Children.Add(iconBorder);

            var textPanel = new System.Windows.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = app.Name,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White
            });
            // The version suffix is added only when the version is not blank, for example "com.x.y
            // •  v1.2".
            textPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = app.BundleId + (string.IsNullOrWhiteSpace(app.Version) ? "" : "  •  v" + app.Version),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(155, 155, 166)),
                Margin = new Thickness(0, 5, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            System.Windows.Controls.Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);

            var reinstallButton = new System.Windows.Controls.Button
            {
                Content = "Prepare reinstall",
                Padding = new Thickness(13, 9, 13, 9),
                Margin = new Thickness(12, 0, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(40, 40, 47)),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(80, 80, 87)),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Select a local IPA for this app. Nothing installs automatically."
            };

            // The lambda captures this row's app, so the selection records this app's bundle ID
            // and name.
            reinstallButton.Click += (_, _) =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = $"Choose IPA to reinstall {app.Name}",
                    Filter = "IPA files (*.ipa)|*.ipa",
                    Multiselect = false
                };

                // ShowDialog returns false or null on cancel, and only true continues.
                if (dialog.ShowDialog(this) != true)
                    return;

                ReinstallIpaPath = dialog.FileName;
                ReinstallBundleId = app.BundleId;
                ReinstallAppName = app.Name;
                // The properties are set before DialogResult, which closes this modal window, so
                // callers see them once ShowDialog returns true.
                DialogResult = true;
            };

            var savedButton = new System.Windows.Controls.Button
            {
                Content = "Saved IPA",
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(10, 0, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(27, 55, 39)),
                Foreground = new SolidColorBrush(Color.FromRgb(136, 246, 174)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(50, 98, 70)),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Find a saved IPA with this exact bundle ID."
            };

            savedButton.Click += (_, _) =>
            {
                // The library window is given this app's bundle ID and is owned by this window.
                var library = new IpaLibraryWindow(app.BundleId) { Owner = this };

                // A cancel or an empty selection leaves the Reinstall properties unchanged and
                // keeps this window open.
                if (library.ShowDialog() != true || string.IsNullOrWhiteSpace(library.SelectedIpaPath))
                    return;

                ReinstallIpaPath = library.SelectedIpaPath;
                ReinstallBundleId = app.BundleId;
                ReinstallAppName = app.Name;
                DialogResult = true;
            };

            var buttonPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            buttonPanel.Children.Add(savedButton);
            buttonPanel.Children.Add(reinstallButton);
            System.Windows.Controls.Grid.SetColumn(buttonPanel, 2);
            grid.Children.Add(buttonPanel);

            row.Child = grid;
            AppsList.Children.Add(row);
        }
    }
}
