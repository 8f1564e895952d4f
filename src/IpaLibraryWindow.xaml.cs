/*
 * Dialog that shows the IPA library as cards, optionally limited to one bundle ID, and lets the
 * user import, remove or pick a saved IPA. The busy flag stops import, refresh, use and remove
 * from overlapping; each of them returns early while the flag is set and clears it in finally. A
 * refresh pulls the list from the service into entries and redraws it. Render rebuilds every card
 * from entries and the search text. Picking a card checks its file's hash and bundle ID again,
 * then sets SelectedIpaPath and DialogResult to true for the caller.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace VallaNex;

public partial class IpaLibraryWindow : Window
{
    private readonly IpaLibraryService library = new();
    /// <summary>
    /// When set, only entries with this bundle ID, compared without case, are shown, imported or
    /// accepted.
    /// </summary>
    private readonly string? bundleIdFilter;
    private List<LibraryIpaEntry> entries = [];
    private bool busy;
    /// <summary>
    /// Stays null unless a card passes the Use IPA checks.
    /// </summary>
    public string? SelectedIpaPath { get; private set; }

    public IpaLibraryWindow(string? bundleIdFilter = null)
    {
        this.bundleIdFilter = bundleIdFilter;
        InitializeComponent();
        FilterText.Text = string.IsNullOrWhiteSpace(bundleIdFilter) ? "LOCAL • OFFLINE LIBRARY" : "MATCHING BUNDLE: " + bundleIdFilter;
    }

    private async void LibraryWindow_Loaded(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        var dialog = new OpenFileDialog { Title = "Import IPA into VallaNex Library", Filter = "iOS App Packages (*.ipa)|*.ipa", Multiselect = false };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // With a filter, the archive's bundle ID is checked before importing, so a mismatched
            // file is never copied into the library.
            if (!string.IsNullOrWhiteSpace(bundleIdFilter))
            {
                var metadata = IpaLibraryService.ReadIpaMetadata(dialog.FileName);
                if (!metadata.BundleId.Equals(bundleIdFilter, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(this, "This IPA has bundle ID " + metadata.BundleId + ".\nExpected: " + bundleIdFilter + "\nNo file was imported.", "IPA does not match", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            // Set after the dialog and the bundle check; the early return above is inside the try,
            // so finally still runs and clears busy.
            busy = true; ImportButton.IsEnabled = false; StatusText.Text = "Copying IPA into your local library…";
            var item = await library.ImportAsync(dialog.FileName);
            // Calls RefreshCoreAsync rather than RefreshAsync, because busy is already true and
            // RefreshAsync would return without reloading.
            await RefreshCoreAsync();
            StatusText.Text = item.Name + " v" + item.Version + " is saved. Select it to prepare sideloading.";
        }
        catch (Exception ex) { StatusText.Text = "Import failed: " + ex.Message; MessageBox.Show(this, ex.Message, "Import failed", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { busy = false; ImportButton.IsEnabled = true; }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Render();

    private async Task RefreshAsync()
    {
        // Skipped while another operation runs, so the load on open does nothing if one is already
        // in progress.
        if (busy) return;
        busy = true;
        try { await RefreshCoreAsync(); StatusText.Text = "Choose a saved IPA to prepare installation."; }
        catch (Exception ex) { StatusText.Text = "Couldn't load the library: " + ex.Message; }
        finally { busy = false; }
    }

    private async Task RefreshCoreAsync()
    {
        entries = (await library.ListAsync()).ToList();
        // One entry gives "1 saved IPA" and three give "3 saved IPAs"; the count covers all listed
        // entries, before the filter and the search.
        LibraryCountText.Text = $"{entries.Count} saved IPA{(entries.Count == 1 ? "" : "s")}";
        Render();
    }

    private void Render()
    {
        // Returns while any named element is still null, so a TextChanged raised before they are
        // all assigned does nothing.
        if (LibraryList is null || EmptyText is null || SearchBox is null) return;
        LibraryList.Children.Clear();
        var search = SearchBox.Text.Trim();
        // Applies the bundle filter first, then keeps entries whose name, bundle ID or version
        // contains the trimmed search text, ignoring case.
        var visible = entries.Where(e => string.IsNullOrWhiteSpace(bundleIdFilter) || e.BundleId.Equals(bundleIdFilter, StringComparison.OrdinalIgnoreCase))
                             .Where(e => e.Name.Contains(search, StringComparison.OrdinalIgnoreCase) || e.BundleId.Contains(search, StringComparison.OrdinalIgnoreCase) || e.Version.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
        EmptyText.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The message is chosen in this order: filter mode, then an empty library, otherwise a
        // search with no hits.
        EmptyText.Text = !string.IsNullOrWhiteSpace(bundleIdFilter) ? "No saved IPA matches this installed app.\nImport the corresponding IPA to continue." : entries.Count == 0 ? "Your library is empty.\nClick Import IPA to add your first app." : "No IPA matches this search.";
        foreach (var item in visible)
        {
            var card = new Border { Background = (Brush)Application.Current.Resources["LiquidGlassCardFill"], BorderBrush = (Brush)Application.Current.Resources["LiquidGlassStroke"], BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Margin = new Thickness(0, 0, 0, 10), Padding = new Thickness(15) };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var icon = new Border { Width = 47, Height = 47, CornerRadius = new CornerRadius(13), Margin = new Thickness(0, 0, 14, 0), Background = new SolidColorBrush(Color.FromRgb(31, 64, 47)), Child = new TextBlock { Text = item.Name.Length > 0 ? item.Name[..1].ToUpperInvariant() : "I", FontWeight = FontWeights.Bold, FontSize = 21, Foreground = new SolidColorBrush(Color.FromRgb(121, 244, 176)), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center } };
            grid.Children.Add(icon);
            var text = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = item.Name + "  •  " + item.Version, Foreground = Brushes.White, FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(new TextBlock { Text = item.BundleId, Foreground = new SolidColorBrush(Color.FromRgb(164, 164, 172)), FontSize = 11, Margin = new Thickness(0, 5, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
            // Size is in units of 1,048,576 bytes to one decimal, e.g. 52,428,800 bytes shows as
            // 50.0 MB; the date is the import time in local short-date form.
            text.Children.Add(new TextBlock { Text = $"{item.SizeBytes / 1_048_576.0:0.0} MB  •  Imported {item.ImportedUtc.ToLocalTime():d}", Foreground = new SolidColorBrush(Color.FromRgb(122, 122, 133)), FontSize = 10, Margin = new Thickness(0, 5, 0, 0) });
            Grid.SetColumn(text, 1); grid.Children.Add(text);
            var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
            var load = new Button { Content = "Use IPA", Padding = new Thickness(13, 9, 13, 9), Background = new SolidColorBrush(Color.FromRgb(121, 244, 176)), Foreground = new SolidColorBrush(Color.FromRgb(7, 18, 10)), BorderThickness = new Thickness(0), FontWeight = FontWeights.Bold, Cursor = Cursors.Hand };
            // Each card's handlers capture that card's own item.
            load.Click += async (_, _) => {
                if (busy) return;
                busy = true; load.IsEnabled = false;
                try {
                    // The checks run in order: file present, bundle filter, stored hash, then the
                    // archive's bundle ID against the saved one; any failure lands in the catch
                    // and leaves SelectedIpaPath unset.
                    if (!File.Exists(item.FilePath)) throw new FileNotFoundException("This IPA copy is missing. Import it again.");
                    if (!string.IsNullOrWhiteSpace(bundleIdFilter) && !item.BundleId.Equals(bundleIdFilter, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Saved IPA bundle ID does not match the installed app.");
                    StatusText.Text = "Verifying the saved IPA copy…";
                    await using (var verify = File.OpenRead(item.FilePath)) if (!Convert.ToHexString(await SHA256.HashDataAsync(verify)).Equals(item.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The saved IPA file has changed. Remove this copy and import it again.");
                    if (!IpaLibraryService.ReadIpaMetadata(item.FilePath).BundleId.Equals(item.BundleId, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("IPA bundle ID differs from its saved metadata.");
                    // For a window shown with ShowDialog, setting DialogResult closes it and
                    // returns true to the caller, which then reads SelectedIpaPath.
                    SelectedIpaPath = item.FilePath; DialogResult = true;
                } catch (Exception ex) { StatusText.Text = "Cannot use IPA: " + ex.Message; MessageBox.Show(this, ex.Message, "IPA verification failed", MessageBoxButton.OK, MessageBoxImage.Warning); }
                finally { load.IsEnabled = true; busy = false; }
            };
            var remove = new Button { Content = "Remove copy", Padding = new Thickness(10, 9, 10, 9), Margin = new Thickness(8, 0, 0, 0), Background = new SolidColorBrush(Color.FromRgb(39, 39, 46)), Foreground = Brushes.White, BorderThickness = new Thickness(0), Cursor = Cursors.Hand, ToolTip = "Deletes only the IPA copy saved by VallaNex." };
            remove.Click += async (_, _) => {
                if (busy) return;
                // Asks for confirmation before taking busy, so answering No changes nothing.
                if (MessageBox.Show(this, "Remove the locally saved IPA for " + item.Name + "?\nThis will NOT uninstall anything from your iPhone.", "Remove saved IPA", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                busy = true;
                // Reloads through RefreshCoreAsync because busy is held; failures only update the
                // status text.
                try { await library.RemoveAsync(item.Sha256); await RefreshCoreAsync(); StatusText.Text = "Local IPA copy removed."; }
                catch (Exception ex) { StatusText.Text = "Could not remove IPA: " + ex.Message; }
                finally { busy = false; }
            };
            actions.Children.Add(load); actions.Children.Add(remove);
            Grid.SetColumn(actions, 2); grid.Children.Add(actions);
            card.Child = grid;
            LibraryList.Children.Add(card);
        }
    }
}
