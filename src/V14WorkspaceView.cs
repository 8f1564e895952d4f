/*
 * Hosts a single-window workspace whose pages are switched by key, and it relays device, app,
 * library, history and install-queue data into named controls. Most actions are delegated to the
 * hosting MainWindow through its V14 members, and that window's workflow snapshot is the only
 * source for review and progress state. A 250 ms timer calls SyncWorkflowUi repeatedly to copy
 * that snapshot onto the review and quick-install panels. A one-second timer drives the
 * account-connection countdown between the Begin, Update and Finish calls. Device reads are
 * cancellable so that only the newest overview refresh writes to the controls.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace VallaNex;

public partial class V14WorkspaceView : UserControl
{
    /// <summary>
    /// Maps each page key to its page element, nav button and header texts. Navigate only accepts
    /// keys in this map, and Navigate_Click reads the same keys from button Tag values.
    /// </summary>
    private readonly Dictionary<string, (FrameworkElement Element, Button Button, string Section, string Subtitle)> pages;
    /// <summary>
    /// Token for the overview refresh now in flight. It is null when no refresh is running, and it
    /// is replaced each time a new refresh starts.
    /// </summary>
    private CancellationTokenSource? overviewToken;
    /// <summary>
    /// appsBusy blocks overlapping installed-app scans. initialized marks that the one-time Loaded
    /// setup has already run. modernQuickBusy is set while StartModernQuickInstallAsync awaits the
    /// host.
    /// </summary>
    private bool appsBusy, initialized, modernQuickBusy;
    /// <summary>
    /// Path of the prepared IPA most recently shown or seen by the review flow. It is compared with
    /// snapshot.IpaPath in SyncWorkflowUi.
    /// </summary>
    private string? lastModernIpaPath;
    /// <summary>
    /// Resolved on every access from the window that holds this control. It is null before the
    /// control is in a window or when that window is not a MainWindow, so most callers use
    /// null-conditional access.
    /// </summary>
    private MainWindow? Host => Window.GetWindow(this) as MainWindow;
    public sealed record IpaQueueEntry(string Name, string Label, string Path);
    public sealed record AppRow(string Name, string Detail);
    /// <summary>
    /// Observable so that QueueList, which binds to it directly, shows adds and removes without
    /// being rebound.
    /// </summary>
    private readonly ObservableCollection<IpaQueueEntry> queuedIpas = [];
    /// <summary>
    /// A plain list, so an ItemsSource bound to it does not see later changes. UpdateAppFilter
    /// therefore assigns a new filtered array after each scan.
    /// </summary>
    private readonly List<AppRow> deviceApps = [];
    /// <summary>
    /// Formatted library lines, capped at 100 by LoadLibraryAsync. UpdateLibraryFilter filters
    /// these lines.
    /// </summary>
    private readonly List<string> libraryRows = [];
    private readonly DeviceDashboardService deviceService = new();
    private readonly InstalledAppsService appService = new();
    private readonly IpaLibraryService libraryService = new();
    /// <summary>
    /// Native DWM call used only by TrySetDarkTitleBar. It returns an HRESULT, which that method
    /// ignores.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    /// <summary>
    /// Polls the host workflow four times a second while the control is loaded. It is started in
    /// Loaded and stopped in Unloaded.
    /// </summary>
    private readonly DispatcherTimer workflowSync = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Ticks once a second to count down the account connection estimate. It runs only while
    /// appleConnectionActive is true.
    /// </summary>
    private readonly DispatcherTimer appleConnectionTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Starting value of the countdown. 90 seconds is displayed as "Approx. 01:30 remaining".
    /// </summary>
    private const int AppleConnectionEstimatedSeconds = 90;
    /// <summary>
    /// Counts down toward zero and never goes below it. At zero the label switches to its "taking
    /// longer" text.
    /// </summary>
    private int appleConnectionSecondsRemaining;
    private bool appleConnectionActive;
    private bool appleConnectionAwaiting2Fa;

    /// <summary>
    /// Builds the page map, binds both lists, wires the timer ticks and shows the dashboard. Work
    /// that needs the host window waits until Loaded, because Host is null until then.
    /// </summary>
    public V14WorkspaceView()
    {
        InitializeComponent();
        pages = new()
        {
            ["dashboard"] = (PageDashboard, NavDashboard, "WORKSPACE  /  OVERVIEW", "Your actual device and tools, beautifully organized."),
            ["install"] = (PageInstall, NavInstall, "WORKSPACE  /  INSTALL", "Stage IPAs and review in the existing signing workflow."),
            ["installed"] = (PageInstalled, NavInstalled, "WORKSPACE  /  INSTALLED APPS", "Connected-device inventory and reinstall tools."),
            ["library"] = (PageLibrary, NavLibrary, "WORKSPACE  /  IPA LIBRARY", "Your saved packages, locally stored."),
            ["devices"] = (PageDevices, NavDevices, "WORKSPACE  /  DEVICE", "Live device status with a detailed view."),
            ["history"] = (PageHistory, NavHistory, "WORKSPACE  /  ACTIVITY", "Recent privacy-safe installation outcomes."),
            ["refresh"] = (PageRefresh, NavRefresh, "TOOLS  /  APP REFRESH", "Bundle and device checks are preserved."),
            ["sidestore"] = (PageSideStore, NavSideStore, "TOOLS  /  SIDESTORE", "Your existing SideStore setup and pairing tools."),
            ["settings"] = (PageSettings, NavSettings, "PREFERENCES  /  SETTINGS", "Appearance and functional settings.")
        };
        // Bound once; the queue collection itself is never replaced.
        QueueList.ItemsSource = queuedIpas;
        workflowSync.Tick += (_, _) => SyncWorkflowUi();
        appleConnectionTimer.Tick += (_, _) => TickAppleConnectionCountdown();
        AppsList.ItemsSource = deviceApps;
        // Runs before the control is loaded. The dashboard reveal animations can start here if
        // MotionEnabled is already checked.
        Navigate("dashboard");
        UpdateQueueSummary();
        // Loaded can fire again after Unloaded, for example when the control is re-parented. Only
        // the first run subscribes to the window and sets the title bar, so the Activated handler
        // is attached once.
        Loaded += async (_, _) =>
        {
            // On a reload, this restarts the timers that Unloaded stopped. The countdown timer
            // restarts only if a connection is still in progress.
            if (initialized)
            {
                workflowSync.Start();
                if (appleConnectionActive)
                {
                    appleConnectionTimer.Start();
                }

                await RefreshOverviewAsync();
                return;
            }

            initialized = true;
            workflowSync.Start();
            TrySetDarkTitleBar();
            var owner = Window.GetWindow(this);
            if (owner is not null)
            {
                // Re-reads account state whenever the window regains focus, so sign-in changes
                // made in another window appear when the user returns.
                owner.Activated += (_, _) => RefreshAppleAccountStatus();
            }

            RefreshAppleAccountStatus();
            await RefreshOverviewAsync();
        };
        // Stops polling and countdown timers and cancels any device read, so no callbacks touch
        // this control while it is detached.
        Unloaded += (_, _) =>
        {
            overviewToken?.Cancel();
            workflowSync.Stop();
            appleConnectionTimer.Stop();
        };
    }

    /// <summary>
    /// Starts a fresh countdown from the full estimate and clears any earlier 2FA pause. The
    /// refresh at the end makes the status fields show the connecting text and disables the manage
    /// button.
    /// </summary>
    public void BeginAppleConnectionProgress()
    {
        appleConnectionSecondsRemaining = AppleConnectionEstimatedSeconds;
        appleConnectionActive = true;
        appleConnectionAwaiting2Fa = false;
        AppleConnectionStageText.Text = "Starting Apple Account authentication...";
        AppleConnectionPanel.Visibility = Visibility.Visible;
        UpdateAppleConnectionCountdownLabel();
        appleConnectionTimer.Start();
        RefreshAppleAccountStatus();
    }

    /// <summary>
    /// Calls made outside Begin/Finish are ignored, so a late stage update cannot reopen a panel
    /// that is already finished.
    /// </summary>
    public void UpdateAppleConnectionProgress(string stage, bool waitingForTwoFactor = false)
    {
        if (!appleConnectionActive)
        {
            return;
        }

        // A blank stage keeps the previous stage text. Only the 2FA flag and the label are
        // updated.
        if (!string.IsNullOrWhiteSpace(stage))
        {
            AppleConnectionStageText.Text = stage;
        }

        // Passing true freezes the countdown, because TickAppleConnectionCountdown skips the
        // decrement while this flag is set.
        appleConnectionAwaiting2Fa = waitingForTwoFactor;
        UpdateAppleConnectionCountdownLabel();
    }

    /// <summary>
    /// Safe to call even if Begin was never called. It just hides the panel and refreshes the
    /// status.
    /// </summary>
    public void FinishAppleConnectionProgress()
    {
        appleConnectionTimer.Stop();
        appleConnectionActive = false;
        appleConnectionAwaiting2Fa = false;
        AppleConnectionPanel.Visibility = Visibility.Collapsed;
        RefreshAppleAccountStatus();
    }

    /// <summary>
    /// Stops its own timer if the connection ended without Finish stopping it first.
    /// </summary>
    private void TickAppleConnectionCountdown()
    {
        if (!appleConnectionActive)
        {
            appleConnectionTimer.Stop();
            return;
        }

        // The countdown holds while waiting for 2FA and stops at zero. From 90, it reaches 0 after
        // 90 unpaused ticks.
        if (!appleConnectionAwaiting2Fa && appleConnectionSecondsRemaining > 0)
        {
            appleConnectionSecondsRemaining--;
        }

        UpdateAppleConnectionCountdownLabel();
    }

    /// <summary>
    /// The label has three states, checked in order: paused for verification, overdue at zero
    /// seconds, or mm:ss remaining.
    /// </summary>
    private void UpdateAppleConnectionCountdownLabel()
    {
        if (appleConnectionAwaiting2Fa)
        {
            AppleConnectionCountdownText.Text = "Paused for verification";
            return;
        }

        if (appleConnectionSecondsRemaining <= 0)
        {
            AppleConnectionCountdownText.Text = "Taking longer than expected";
            return;
        }

        // For example, 75 seconds gives Minutes 1 and Seconds 15, shown as "Approx. 01:15
        // remaining". The estimate stays under one hour, so the Minutes component alone is enough.
        var remaining = TimeSpan.FromSeconds(appleConnectionSecondsRemaining);
        AppleConnectionCountdownText.Text = $"Approx. {remaining.Minutes:00}:{remaining.Seconds:00} remaining";
    }

    /// <summary>
    /// The account status and workflow sync run at once. The device read is started without being
    /// awaited, and its results arrive later on the UI thread.
    /// </summary>
    public void RefreshOverview()
    {
        RefreshAppleAccountStatus();
        SyncWorkflowUi();
        _ = RefreshOverviewAsync();
    }

    public void RefreshAppleAccountStatus()
    {
        // Falls back to a disconnected state when no host window is available.
        var (isConnected, statusText) = Host?.V14GetAppleAccountState() ?? (false, "Not connected");
        // An active connection attempt takes priority over the stored state. If the host says it
        // is connected, the fixed text "Connected" replaces the host's status text.
        var visibleText = appleConnectionActive ? "Connecting securely..." : isConnected ? "Connected" : statusText;
        if (HomeAppleStatus is not null)
        {
            HomeAppleStatus.Text = visibleText;
        }
        if (HomeAppleManageButton is not null)
        {
            // Blocks opening account management while a connection attempt is running.
            HomeAppleManageButton.IsEnabled = !appleConnectionActive;
        }
        if (InstallAppleStatus is not null)
        {
            InstallAppleStatus.Text = visibleText;
        }
        if (QuickAppleStatus is not null)
        {
            QuickAppleStatus.Text = "Apple Account: " + visibleText;
        }
        RefreshSavedAccountStatus();
    }

    /// <summary>
    /// Shows only whether an email is saved. Any exception from the credential store is reported as
    /// the store being unavailable, not rethrown.
    /// </summary>
    private void RefreshSavedAccountStatus()
    {
        if (SavedAppleAccountStatus is null)
        {
            return;
        }
        try
        {
            var saved = AppleCredentialStore.GetSavedEmail();
            SavedAppleAccountStatus.Text = string.IsNullOrWhiteSpace(saved)
                ? "No Apple Account saved on this PC"
                : "Remembered for this Windows user: " + saved;
        }
        catch
        {
            SavedAppleAccountStatus.Text = "Windows Credential Manager unavailable";
        }
    }

    /// <summary>
    /// Asks for confirmation first. Forgetting removes only the stored credential, as the prompt
    /// text says.
    /// </summary>
    private void ForgetSavedAppleAccount_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            Window.GetWindow(this),
            "Remove the saved Apple Account password from this Windows user? This won't disconnect the current in-memory signing session.",
            "Forget saved Apple Account",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // A false return is turned into an exception so that it reaches the same warning
            // dialog as a thrown error.
            if (!AppleCredentialStore.TryForget())
            {
                throw new InvalidOperationException("Windows Credential Manager did not remove the credential.");
            }
            RefreshSavedAccountStatus();
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), ex.Message, "VallaNex", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Reads device info and fills every device-related field on the dashboard, install, quick and
    /// device pages in a single pass.
    /// </summary>
    private async Task RefreshOverviewAsync()
    {
        // Does nothing before load, because Loaded triggers a refresh anyway.
        if (!IsLoaded)
        {
            return;
        }
        // Cancels any earlier read, so when refreshes overlap only the latest one updates the
        // controls.
        overviewToken?.Cancel();
        var cts = new CancellationTokenSource();
        overviewToken = cts;
        try
        {
            var info = await deviceService.ReadAsync(cts.Token);
            // Even if the service returns normally after cancellation, stale results are dropped
            // here.
            if (cts.IsCancellationRequested)
            {
                return;
            }
            V14DeviceName.Text = info.Connected ? info.DeviceName : "No device connected";
            V14IosVersion.Text = info.Connected ? info.IosVersion : "—";
            // BatteryPercent is nullable and shows a dash when absent, for example 57 becomes
            // "57%".
            V14Battery.Text = info.BatteryPercent is int battery ? $"{battery}%" : "—";
            V14DeviceHint.Text = info.Connected ? info.ProductType : "Plug in & trust your iPhone";
            var modernConnection = info.Connected ? "Connected · " + info.DeviceName : "Connect & trust your iPhone";
            if (InstallDeviceStatus is not null)
            {
                InstallDeviceStatus.Text = modernConnection;
            }
            if (QuickDeviceStatus is not null)
            {
                QuickDeviceStatus.Text = "Device: " + modernConnection;
            }
            V14IosHint.Text = info.Connected ? "Installed firmware" : "Device required";
            // With no battery value the hint is "Unavailable". Otherwise it is "Charging" only
            // when IsCharging is true, and a null IsCharging counts as not charging.
            V14BatteryHint.Text = info.BatteryPercent is null ? "Unavailable" : (info.IsCharging == true ? "Charging" : "Device reading");
            V14ConnectionBadge.Text = info.Connected ? "●  DEVICE CONNECTED" : "○  DEVICE NOT CONNECTED";
            DevicePageName.Text = info.Connected ? info.DeviceName : "No device connected";
            DevicePageStatus.Text = info.StatusMessage;
            DevicePageModel.Text = info.Connected ? info.ProductType : "—";
            DevicePageIos.Text = info.Connected ? "iOS " + info.IosVersion : "—";
            DevicePageBattery.Text = info.BatteryPercent is int deviceBattery ? $"{deviceBattery}%" : "—";
            DevicePageUdid.Text = info.Connected ? "Identifier: " + info.MaskedUdid : "Identifier: unavailable";
            RefreshDeviceStatus.Text = info.Connected ? "Device: " + info.DeviceName : "Device: not connected";
            V14DeviceDetail.Text = info.Connected ? $"{info.DeviceName}  •  {info.ProductType}  •  iOS {info.IosVersion}  •  {info.MaskedUdid}" : info.StatusMessage;
            // The app count comes from the last installed-apps scan, not from this device read, so
            // it stays a dash until a scan returns apps.
            V14AppCount.Text = deviceApps.Count > 0 ? deviceApps.Count.ToString() : "—";
            V14AppsHint.Text = deviceApps.Count > 0 ? "Last device scan" : "Open Installed apps to scan";
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch
        {
            V14ConnectionBadge.Text = "○  DEVICE STATUS UNAVAILABLE";
            V14DeviceName.Text = "Device unavailable";
            if (InstallDeviceStatus is not null)
            {
                InstallDeviceStatus.Text = "Check device connection";
            }
            if (QuickDeviceStatus is not null)
            {
                QuickDeviceStatus.Text = "Device: unavailable";
            }
            V14DeviceDetail.Text = "Device information could not be loaded.";
            DevicePageName.Text = "Device unavailable";
            DevicePageStatus.Text = "Check your connection and device tools.";
            DevicePageModel.Text = "—";
            DevicePageIos.Text = "—";
            DevicePageBattery.Text = "—";
            DevicePageUdid.Text = "Identifier: unavailable";
            RefreshDeviceStatus.Text = "Device: unavailable";
        }
        finally
        {
            // Clears the field only if no newer refresh has already replaced it, then always
            // disposes this run's source.
            if (ReferenceEquals(overviewToken, cts))
            {
                overviewToken = null;
            }
            cts.Dispose();
        }
    }

    /// <summary>
    /// Unknown keys are ignored. Otherwise every page is hidden and its nav button reset, then the
    /// chosen page is shown and its button highlighted.
    /// </summary>
    private void Navigate(string key)
    {
        if (!pages.TryGetValue(key, out var page))
        {
            return;
        }

        foreach (var item in pages.Values)
        {
            // Removes any running opacity animation first; otherwise the animated value would
            // override the Opacity set later.
            item.Element.BeginAnimation(OpacityProperty, null);
            item.Element.Visibility = Visibility.Collapsed;
            item.Button.Background = Brushes.Transparent;
            item.Button.Foreground = new SolidColorBrush(Color.FromRgb(150, 154, 161));
        }
        page.Element.Visibility = Visibility.Visible;
        page.Button.Background = new SolidColorBrush(Color.FromRgb(242, 243, 244));
        page.Button.Foreground = new SolidColorBrush(Color.FromRgb(20, 22, 24));
        HeaderSection.Text = page.Section;
        HeaderSubtitle.Text = page.Subtitle;
        // Motion requires both the MotionEnabled checkbox and the Windows client-area animation
        // setting. A null checkbox counts as off.
        var useMotion = MotionEnabled?.IsChecked == true && SystemParameters.ClientAreaAnimation;
        page.Element.RenderTransform = new TranslateTransform();
        if (!useMotion)
        {
            page.Element.Opacity = 1;
            // Without motion, the dashboard's sections are forced to full opacity, because an
            // earlier Reveal may have left them at 0.
            if (key == "dashboard")
            {
                foreach (var item in new FrameworkElement[] { HeroCard, HomeQuickSection, MetricsPanel, LowerLeft, LowerRight })
                {
                    item.BeginAnimation(OpacityProperty, null);
                    item.Opacity = 1;
                }
            }
            return;
        }

        // The page fades in over 190 ms while sliding up 8 pixels over 220 ms.
        page.Element.Opacity = 0;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        page.Element.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(190)) { EasingFunction = ease });
        ((TranslateTransform)page.Element.RenderTransform).BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
        // The dashboard sections fade in one after another. With delays of 20 to 155 ms and a 235
        // ms fade, the last section is fully visible at 390 ms.
        if (key == "dashboard")
        {
            Reveal(HeroCard, 20);
            Reveal(HomeQuickSection, 60);
            Reveal(MetricsPanel, 95);
            Reveal(LowerLeft, 125);
            Reveal(LowerRight, 155);
        }
    }
    /// <summary>
    /// Clears any running fade, sets the element to 0, then starts a 235 ms fade to 1 after the
    /// given delay.
    /// </summary>
    private static void Reveal(FrameworkElement element, int delayMs)
    {
        element.BeginAnimation(OpacityProperty, null);
        element.Opacity = 0;
        element.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(235)) { BeginTime = TimeSpan.FromMilliseconds(delayMs), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }
    /// <summary>
    /// Plain F5 refreshes the overview. Ctrl plus 1, 2 or 3 (top row or numpad) opens the
    /// dashboard, install or quick-install page and refreshes. Any other combination passes through
    /// unhandled.
    /// </summary>
    private void Workspace_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.F5 && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None)
        {
            RefreshOverview();
            e.Handled = true;
            return;
        }
        // Requires exactly Ctrl, so Ctrl+Shift+1 is not handled.
        if (System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.Control)
        {
            return;
        }
        switch (e.Key)
        {
            case System.Windows.Input.Key.D1 or System.Windows.Input.Key.NumPad1:
                Navigate("dashboard");
                RefreshOverview();
                e.Handled = true;
                break;
            case System.Windows.Input.Key.D2 or System.Windows.Input.Key.NumPad2:
                Navigate("install");
                RefreshOverview();
                e.Handled = true;
                break;
            case System.Windows.Input.Key.D3 or System.Windows.Input.Key.NumPad3:
                Navigate("sidestore");
                RefreshOverview();
                e.Handled = true;
                break;
        }
    }
    /// <summary>
    /// Buttons carry their page key in Tag. Each page then loads its own data: installed apps scan,
    /// history and library reload from disk, and the remaining pages refresh the overview.
    /// </summary>
    private void Navigate_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string key })
        {
            return;
        }
        Navigate(key);
        switch (key)
        {
            case "dashboard":
            case "devices":
                RefreshOverview();
                break;
            case "installed":
                _ = ScanInstalledAppsAsync();
                break;
            case "sidestore":
            case "install":
            case "refresh":
                RefreshOverview();
                break;
            case "history":
                _ = LoadHistoryAsync();
                break;
            case "library":
                _ = LoadLibraryAsync();
                break;
        }
    }
    private void OpenQuickApps_Click(object sender, RoutedEventArgs e)
    {
        Navigate("sidestore");
        RefreshOverview();
    }

    private void AppleSignIn_Click(object sender, RoutedEventArgs e)
    {
        Host?.V14OpenAppleAccount();
        RefreshAppleAccountStatus();
    }
    private void QuickChannel_Checked(object sender, RoutedEventArgs e) { }

    /// <summary>
    /// Tag must have exactly two colon-separated parts: an accepted app id and "stable" or
    /// "nightly". "a:b:c" splits into three parts and is ignored.
    /// </summary>
    private async void DashboardQuickInstall_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag })
        {
            return;
        }
        var parts = tag.Split(':');
        if (parts.Length != 2 || (parts[0] != "sidestore" && parts[0] != "livecontainer") || (parts[1] != "stable" && parts[1] != "nightly"))
        {
            return;
        }
        var nightly = parts[1] == "nightly";
        await StartModernQuickInstallAsync(parts[0], nightly, navigateToProgress: true);
    }

    private async void ChooseQuickApp_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string appId })
        {
            return;
        }
        await StartModernQuickInstallAsync(appId, QuickNightlyRadio.IsChecked == true, navigateToProgress: false);
    }

    /// <summary>
    /// Re-checks the app id and returns silently while another quick install is running or there is
    /// no host.
    /// </summary>
    private async Task StartModernQuickInstallAsync(string appId, bool nightly, bool navigateToProgress)
    {
        if (modernQuickBusy || Host is null || appId is not ("sidestore" or "livecontainer"))
        {
            return;
        }
        var name = appId == "sidestore" ? "SideStore" : "LiveContainer";
        var channel = nightly ? "Nightly" : "Stable";
        var confirm = MessageBox.Show(Host,
            $"Prepare {name} ({channel}) using VallaNex's existing downloader and signing engine?\n\n" +
            "If your device and Apple Account are ready, the existing one-click workflow may start installation automatically.",
            "Confirm quick install", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }
        // Only the dashboard path syncs the channel radios and switches to the quick-install page,
        // so progress is visible there.
        if (navigateToProgress)
        {
            QuickNightlyRadio.IsChecked = nightly;
            QuickStableRadio.IsChecked = !nightly;
            Navigate("sidestore");
            RefreshOverview();
        }
        // Setting the flag before the await lets SyncWorkflowUi and later calls see that a quick
        // install is in flight.
        modernQuickBusy = true;
        SyncWorkflowUi();
        try
        {
            await Host.V14StartQuickInstallAsync(appId, nightly);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Host, "Quick installation failed: " + ex.Message, "Quick install", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Always clears the flag, even after a failure, so another quick install can start.
            modernQuickBusy = false;
            SyncWorkflowUi();
        }
    }

    private void OpenInstall_Click(object sender, RoutedEventArgs e) => Navigate("install");
    private void OpenInstalled_Click(object sender, RoutedEventArgs e) { Navigate("installed"); _ = ScanInstalledAppsAsync(); }
    private void OpenDevice_Click(object sender, RoutedEventArgs e) { Navigate("devices"); RefreshOverview(); }
    private void OpenLibrary_Click(object sender, RoutedEventArgs e) { Navigate("library"); _ = LoadLibraryAsync(); }
    private void OpenRefresh_Click(object sender, RoutedEventArgs e) { Navigate("refresh"); RefreshOverview(); }
    private void OpenHistory_Click(object sender, RoutedEventArgs e) { Navigate("history"); _ = LoadHistoryAsync(); }
    private void WatchTutorial_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://videos.example/tutorial") { UseShellExecute = true });
        }
        catch (Exception)
        {
            MessageBox.Show(Host, "Couldn't open your browser. Visit: https://videos.example/tutorial", "Official VallaNex tutorial", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
    private void YouTube_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://videos.example/channel") { UseShellExecute = true });
        }
        catch (Exception)
        {
            MessageBox.Show(Host, "Couldn't open your browser. Visit: https://videos.example/channel", "Raltano on YouTube", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
    private void MotionPreference_Changed(object sender, RoutedEventArgs e) { }
    private void NativeWorkspace_Click(object sender, RoutedEventArgs e) => Host?.V14ShowNative();

    /// <summary>
    /// Calls the host's open action for the tagged item. The review appears only if that produced a
    /// different prepared IPA than before, so a cancelled pick does not reopen review.
    /// </summary>
    private void OpenExisting_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag })
        {
            return;
        }
        var previousPath = Host?.V14ReadWorkflowSnapshot().IpaPath;
        Host?.V14OpenExisting(tag);
        var snapshot = Host?.V14ReadWorkflowSnapshot();
        if (snapshot?.HasIpa == true && snapshot.IpaPath != previousPath)
        {
            ShowNativeSelection();
        }
    }
    private void RescanInstalled_Click(object sender, RoutedEventArgs e) => _ = ScanInstalledAppsAsync();
    private void ReloadLibrary_Click(object sender, RoutedEventArgs e) => _ = LoadLibraryAsync();
    private void ReloadActivity_Click(object sender, RoutedEventArgs e) => _ = LoadHistoryAsync();
    private void RefreshDevice_Click(object sender, RoutedEventArgs e) => RefreshOverview();
    private void LibrarySearch_TextChanged(object sender, TextChangedEventArgs e) => UpdateLibraryFilter();
    /// <summary>
    /// Shows a placeholder row while scanning and ignores calls during a scan already in progress
    /// or before load.
    /// </summary>
    private async Task ScanInstalledAppsAsync()
    {
        if (appsBusy || !IsLoaded)
        {
            return;
        }
        appsBusy = true;
        InstalledScanStatus.Text = "Scanning your connected device…";
        InstalledPageCount.Text = "…";
        AppsList.ItemsSource = new[] { new AppRow("Scanning device", "Reading installed app inventory…") };
        try
        {
            var apps = await appService.ScanAsync();
            deviceApps.Clear();
            // Each row shows the name plus bundle id and version. The list is refilled in place,
            // and UpdateAppFilter publishes it.
            deviceApps.AddRange(apps.Select(a => new AppRow(a.Name, a.BundleId + "  •  " + a.Version)));
            V14AppCount.Text = deviceApps.Count.ToString();
            V14AppsHint.Text = "Real device scan";
            InstalledPageCount.Text = deviceApps.Count.ToString();
            // Pluralizes on the count, for example 1 gives "1 app found on your device" and 3
            // gives "3 apps found...".
            InstalledScanStatus.Text = deviceApps.Count > 0 ? $"{deviceApps.Count} app{(deviceApps.Count == 1 ? "" : "s")} found on your device" : "No apps returned from the scan";
            UpdateAppFilter();
        }
        catch (Exception ex)
        {
            InstalledScanStatus.Text = "Unable to read device inventory";
            InstalledPageCount.Text = "—";
            AppsList.ItemsSource = new[] { new AppRow("Unable to scan", CleanError(ex.Message)) };
        }
        finally
        {
            appsBusy = false;
        }
    }

    /// <summary>
    /// Only the first 100 entries become rows, but the count and status use the full total. With
    /// 250 saved IPAs the page reads 250 while listing 100.
    /// </summary>
    private async Task LoadLibraryAsync()
    {
        LibraryPageStatus.Text = "Reading saved packages…";
        try
        {
            var entries = await libraryService.ListAsync();
            libraryRows.Clear();
            libraryRows.AddRange(entries.Take(100).Select(i => $"{i.Name}  •  {i.Version}   |   {i.BundleId}"));
            LibraryPageCount.Text = entries.Count.ToString();
            LibraryPageStatus.Text = entries.Count > 0 ? $"{entries.Count} saved package{(entries.Count == 1 ? "" : "s")}" : "No saved IPAs yet";
            UpdateLibraryFilter();
        }
        catch
        {
            libraryRows.Clear();
            LibraryPageCount.Text = "—";
            LibraryPageStatus.Text = "Library could not be read";
            V14LibraryList.ItemsSource = new[] { "Check the local library in the full manager." };
        }
    }

    /// <summary>
    /// Case-insensitive substring match on the trimmed query; an empty query matches every row.
    /// When nothing matches, a single message row says whether the library is empty or the filter
    /// excluded everything.
    /// </summary>
    private void UpdateLibraryFilter()
    {
        if (V14LibraryList is null || LibrarySearch is null)
        {
            return;
        }
        var query = LibrarySearch.Text.Trim();
        var visible = libraryRows.Where(s => s.Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray();
        V14LibraryList.ItemsSource = visible.Length == 0 ? new[] { libraryRows.Count == 0 ? "No packages in your library." : "No matching IPA packages." } : visible;
    }

    /// <summary>
    /// Lists at most 40 events in the order the service returns them, while the status shows the
    /// full count.
    /// </summary>
    private async Task LoadHistoryAsync()
    {
        HistoryPageStatus.Text = "Reading local installation activity…";
        try
        {
            var entries = await InstallationHistoryService.ReadAsync();
            HistoryPageStatus.Text = entries.Count > 0 ? $"{entries.Count} recorded event{(entries.Count == 1 ? "" : "s")}" : "No activity recorded yet";
            V14HistoryList.ItemsSource = entries.Count == 0
                ? new[] { "No installation history recorded yet." }
                : entries.Take(40).Select(i => $"{i.DisplayTime}   {i.AppName}   •   {i.Result}").ToArray();
        }
        catch
        {
            HistoryPageStatus.Text = "History unavailable";
            V14HistoryList.ItemsSource = new[] { "Could not load local installation history." };
        }
    }

    private static string CleanError(string error) => "Unable to scan installed apps. Check the device connection and trusted pairing.";
    /// <summary>
    /// Multi-select picker limited to existing .ipa files; the chosen paths go through the same
    /// AddFiles checks as dropped files.
    /// </summary>
    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Choose IPA packages", Filter = "iOS apps (*.ipa)|*.ipa", Multiselect = true, CheckFileExists = true };
        if (dialog.ShowDialog(Host) == true)
        {
            AddFiles(dialog.FileNames);
        }
    }
    private void DropZone_DragOver(object sender, DragEventArgs e)
    {
        // Accepts the drag only when every dropped path ends in .ipa; one non-IPA file makes the
        // whole drag show as not allowed.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) && e.Data.GetData(DataFormats.FileDrop) is string[] f && f.Length > 0 && f.All(f => f.EndsWith(".ipa", StringComparison.OrdinalIgnoreCase)) ? DragDropEffects.Copy : DragDropEffects.None;
        // Light border while a copy is allowed, grey otherwise. DragLeave and Drop both restore
        // the grey border.
        DropZone.BorderBrush = e.Effects == DragDropEffects.Copy ? new SolidColorBrush(Color.FromRgb(244, 244, 244)) : new SolidColorBrush(Color.FromRgb(92, 96, 100));
        e.Handled = true;
    }
    private void DropZone_DragLeave(object sender, DragEventArgs e) => DropZone.BorderBrush = new SolidColorBrush(Color.FromRgb(92, 96, 100));
    private void DropZone_Drop(object sender, DragEventArgs e)
    {
        DropZone.BorderBrush = new SolidColorBrush(Color.FromRgb(92, 96, 100));
        if (e.Data.GetDataPresent(DataFormats.FileDrop) && e.Data.GetData(DataFormats.FileDrop) is string[] f)
        {
            AddFiles(f);
        }
        e.Handled = true;
    }
    /// <summary>
    /// Refused entirely while the host is installing. Otherwise each file is checked for the .ipa
    /// extension, that it exists, and that it is not already queued (path compared
    /// case-insensitively), and skipped files get no message.
    /// </summary>
    private void AddFiles(IEnumerable<string> files)
    {
        if (Host?.V14ReadWorkflowSnapshot().Installing ?? false)
        {
            MessageBox.Show(Host, "An installation is currently running. Add another IPA after it completes.", "Install in progress", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        IpaQueueEntry? addedEntry = null;
        foreach (var file in files)
        {
            if (!file.EndsWith(".ipa", StringComparison.OrdinalIgnoreCase) || !File.Exists(file) || queuedIpas.Any(i => string.Equals(i.Path, file, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            try
            {
                var info = new FileInfo(file);
                // Only IO and access errors are caught per file and reported. Other exceptions
                // from metadata reading propagate to the caller.
                var metadata = IpaLibraryService.ReadIpaMetadata(file);
                // The label pairs version with size in MB, for example 52,428,800 bytes /
                // 1,048,576 gives "50.0 MB".
                addedEntry = new(metadata.Name, $"{metadata.Version}   •   {info.Length / 1048576.0:0.0} MB", file);
                queuedIpas.Add(addedEntry);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show(Host, "Could not stage " + Path.GetFileName(file) + ": " + ex.Message, "Invalid IPA", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        // The last file added becomes selected and any open review is hidden, because it described
        // a different package.
        if (addedEntry is not null)
        {
            QueueList.SelectedItem = addedEntry;
            ReviewPanel.Visibility = Visibility.Collapsed;
        }
        else if (QueueList.SelectedItem is null && queuedIpas.Count > 0)
        {
            QueueList.SelectedIndex = 0;
        }
        UpdateQueueSummary();
        // Always ends on the install page, even if nothing was added.
        Navigate("install");
    }
    /// <summary>
    /// The drop zone shows only when nothing is queued and the host has no prepared IPA. A queued
    /// entry takes priority over the prepared name for the title.
    /// </summary>
    private void UpdateIpaSelectionSurface(bool hasPreparedIpa, string? preparedName)
    {
        var hasQueue = queuedIpas.Count > 0;
        var hasSelection = hasQueue || hasPreparedIpa;
        DropZone.Visibility = hasSelection ? Visibility.Collapsed : Visibility.Visible;
        SelectedIpaStrip.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
        QueuePanel.Visibility = hasQueue ? Visibility.Visible : Visibility.Collapsed;
        InstallStageBadge.Text = hasSelection ? "IPA SELECTED" : "SELECT AN IPA";
        if (!hasSelection)
        {
            return;
        }
        // Falls back to the first queued entry when nothing is selected.
        var selected = QueueList.SelectedItem as IpaQueueEntry ?? queuedIpas.FirstOrDefault();
        SelectedIpaTitle.Text = selected?.Name ?? (string.IsNullOrWhiteSpace(preparedName) ? "IPA ready for review" : preparedName);
        SelectedIpaHint.Text = hasQueue
            ? $"{queuedIpas.Count} staged · Select a package below, then review before installing"
            : "Prepared by quick installer · review the signing requirements below";
    }
    /// <summary>
    /// Enables the queue buttons from the queue state, then refreshes the selection surface using
    /// the host's prepared IPA, if any.
    /// </summary>
    private void UpdateQueueSummary()
    {
        QueueSummary.Text = queuedIpas.Count == 0 ? "No IPA files staged yet — drag one in or browse your PC." : $"{queuedIpas.Count} IPA package(s) staged. Select one for review; this is not a batch installer.";
        if (ClearQueueButton is not null) ClearQueueButton.IsEnabled = queuedIpas.Count > 0;
        if (RemoveSelectedButton is not null) RemoveSelectedButton.IsEnabled = QueueList.SelectedItem is IpaQueueEntry;
        if (ReviewInstallButton is not null) ReviewInstallButton.IsEnabled = queuedIpas.Count > 0;
        var snapshot = Host?.V14ReadWorkflowSnapshot();
        UpdateIpaSelectionSurface(snapshot?.HasIpa ?? false, snapshot?.AppName);
    }
    /// <summary>
    /// Hides an open review when the newly selected entry is not the IPA the host has prepared,
    /// unless an install is running, in which case the review stays visible.
    /// </summary>
    private void QueueSelection_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ReviewPanel.Visibility == Visibility.Visible && QueueList.SelectedItem is IpaQueueEntry selected && Host is { } host)
        {
            var snapshot = host.V14ReadWorkflowSnapshot();
            if (!snapshot.Installing && !string.Equals(snapshot.IpaPath, selected.Path, StringComparison.OrdinalIgnoreCase))
            {
                ReviewPanel.Visibility = Visibility.Collapsed;
            }
        }
        UpdateQueueSummary();
    }
    private void RemoveSelected_Click(object sender, RoutedEventArgs e)
    {
        if (QueueList.SelectedItem is IpaQueueEntry selected)
        {
            queuedIpas.Remove(selected);
        }
        // After removal the selection may be cleared, so the first remaining entry is reselected.
        if (QueueList.SelectedItem is null && queuedIpas.Count > 0)
        {
            QueueList.SelectedIndex = 0;
        }
        UpdateQueueSummary();
    }
    private void ClearQueue_Click(object sender, RoutedEventArgs e)
    {
        queuedIpas.Clear();
        UpdateQueueSummary();
    }
    /// <summary>
    /// Uses the selected entry, or else the first queued one. The host must prepare it successfully
    /// before the review panel opens.
    /// </summary>
    private void PreviewInstall_Click(object sender, RoutedEventArgs e)
    {
        var selected = QueueList.SelectedItem as IpaQueueEntry ?? queuedIpas.FirstOrDefault();
        if (selected is null)
        {
            MessageBox.Show(Host, "Add an IPA first.", "Empty queue", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (Host?.V14PrepareIpa(selected.Path) != true)
        {
            MessageBox.Show(Host, "That IPA could not be prepared. Ensure it exists and contains a valid app Info.plist.", "Invalid IPA", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        ShowNativeSelection();
    }

    public void NavigateInstall()
    {
        Navigate("install");
        SyncWorkflowUi();
    }

    public void NavigateQuickInstall()
    {
        Navigate("sidestore");
    }

    /// <summary>
    /// Does nothing unless the host holds a prepared IPA. It records that IPA's path, syncs the
    /// review fields and scrolls to the review panel at the bottom of the page.
    /// </summary>
    public void ShowNativeSelection()
    {
        var snapshot = Host?.V14ReadWorkflowSnapshot();
        if (snapshot?.HasIpa != true)
        {
            return;
        }

        Navigate("install");
        ReviewPanel.Visibility = Visibility.Visible;
        lastModernIpaPath = snapshot.IpaPath;
        SyncWorkflowUi();
        PageInstall.ScrollToBottom();
    }
    /// <summary>
    /// When the host refuses to start, the UI is re-synced so the review shows why before the
    /// message box appears.
    /// </summary>
    private void ConfirmInstall_Click(object sender, RoutedEventArgs e)
    {
        if (Host?.V14StartPreparedInstall() != true)
        {
            SyncWorkflowUi();
            MessageBox.Show(Host, "Installation cannot start yet. Check your device, Apple Account, and signing status above.", "Not ready", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        ReviewProgressPanel.Visibility = Visibility.Visible;
        SyncWorkflowUi();
    }
    private void ShowQuickReview_Click(object sender, RoutedEventArgs e) => ShowNativeSelection();
    private void ChooseCertificate_Click(object sender, RoutedEventArgs e)
    {
        Host?.V14ChooseSigningCertificate();
        SyncWorkflowUi();
    }
    private void ChooseProfile_Click(object sender, RoutedEventArgs e)
    {
        Host?.V14ChooseProvisioningProfile();
        SyncWorkflowUi();
    }
    /// <summary>
    /// Copies the host workflow snapshot onto the install and quick-install panels. It runs on
    /// every timer tick and after most actions.
    /// </summary>
    private void SyncWorkflowUi()
    {
        if (!IsLoaded || Host is null)
        {
            return;
        }
        var snapshot = Host.V14ReadWorkflowSnapshot();
        UpdateIpaSelectionSurface(snapshot.HasIpa, snapshot.AppName);
        // Review fields are filled only while the review panel is open and an IPA is prepared.
        if (snapshot.HasIpa && ReviewPanel.Visibility == Visibility.Visible)
        {
            ReviewHeadTitle.Text = snapshot.CanInstall ? "Ready to install." : "Review your IPA.";
            ReviewHeaderBadge.Text = snapshot.CanInstall ? "READY" : "CHECK REQUIREMENTS";
            ReviewAppName.Text = snapshot.AppName;
            ReviewBundle.Text = snapshot.BundleId;
            ReviewVersion.Text = snapshot.Version;
            ReviewSize.Text = snapshot.FileSize;
            ReviewSigningStatus.Text = snapshot.SigningStatus;
            ReviewCertificate.Text = "Certificate: " + snapshot.Certificate;
            ReviewProfile.Text = "Profile: " + snapshot.Profile;
            ReviewStatus.Text = snapshot.Status;
            ConfirmInstallButton.IsEnabled = snapshot.CanInstall;
            ConfirmInstallButton.Content = snapshot.Installing ? "Installing..." : "Sign & install IPA  →";
            // Progress stays visible while installing even if the snapshot's ProgressVisible flag
            // is false.
            ReviewProgressPanel.Visibility = snapshot.ProgressVisible || snapshot.Installing ? Visibility.Visible : Visibility.Collapsed;
            // Values are clamped to the bar range, so 130 shows as 100 and -5 as 0.
            ReviewProgress.Value = Math.Clamp(snapshot.Progress, 0, 100);
            ReviewPercent.Text = snapshot.Success ? "Done" : $"{snapshot.Progress:0}%";
            ReviewStage.Text = snapshot.Success ? "Installation completed" : snapshot.Stage;
            ReviewDetails.Text = snapshot.Details;
        }
        // During a modern install the quick panel mirrors the main progress and stage text, and
        // otherwise it shows the quick installer's own values.
        var modernActive = snapshot.Installing || snapshot.ProgressVisible;
        var quickValue = modernActive ? snapshot.Progress : snapshot.QuickProgress;
        QuickProgress.Value = Math.Clamp(quickValue, 0, 100);
        QuickProgressPercent.Text = snapshot.Success ? "Done" : $"{quickValue:0}%";
        QuickProgressText.Text = modernActive
            ? snapshot.Stage + " · " + snapshot.Details
            : snapshot.QuickStatus;
        QuickReviewButton.IsEnabled = snapshot.HasIpa;
        // Records a new prepared path when it appeared while a quick install was running.
        if (snapshot.HasIpa && snapshot.IpaPath != lastModernIpaPath && (snapshot.QuickBusy || modernQuickBusy))
        {
            lastModernIpaPath = snapshot.IpaPath;
        }
    }
    private void AppSearch_TextChanged(object sender, TextChangedEventArgs e) => UpdateAppFilter();

    /// <summary>
    /// Matches the trimmed query against name or detail, case-insensitively, and rebinds to a new
    /// array, because deviceApps itself raises no change notifications.
    /// </summary>
    private void UpdateAppFilter()
    {
        if (AppsList is null || AppSearch is null)
        {
            return;
        }
        var query = AppSearch.Text.Trim();
        AppsList.ItemsSource = deviceApps.Where(x => x.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || x.Detail.Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    /// <summary>
    /// Needs a window handle, so it runs only from Loaded. A missing DLL or entry point is ignored
    /// and leaves the default title bar.
    /// </summary>
    private void TrySetDarkTitleBar()
    {
        try
        {
            // The DWM call takes a reference to an int that it reads as a flag, and 1 turns the
            // option on.
            var enabled = 1;
            var window = Window.GetWindow(this);
            if (window is null)
            {
                return;
            }
            DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, 20 /* DWMWA_USE_IMMERSIVE_DARK_MODE */, ref enabled, Marshal.SizeOf<int>());
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }
}
