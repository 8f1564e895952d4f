/*
 * The main window: hosts the workspace and carries out what its pages ask through the V14*
 * members. It keeps the prepared IPA, the signing choices (certificate and profile, or the
 * in-memory Apple Account session), the install and quick-install progress, and opens the tool
 * windows behind the workspace's buttons.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace VallaNex;

/// <summary>
/// What the workspace shows of the workflow, read every 250 ms.
/// </summary>
public sealed record V14WorkflowSnapshot(
    bool Installing,
    bool HasIpa,
    string AppName,
    string IpaPath,
    bool CanInstall,
    string BundleId,
    string Version,
    string FileSize,
    string SigningStatus,
    string Certificate,
    string Profile,
    string Status,
    bool ProgressVisible,
    double Progress,
    bool Success,
    string Stage,
    string Details,
    double QuickProgress,
    string QuickStatus,
    bool QuickBusy);

public partial class MainWindow : Window
{
    /// <summary>
    /// What V14PrepareIpa read from the chosen IPA, with the size already formatted for display.
    /// </summary>
    private sealed record PreparedIpa(string Path, string Name, string BundleId, string Version, string FileSize);

    /// <summary>
    /// A single backend service handles detection, Apple sign-in and every install for the life of
    /// the window.
    /// </summary>
    private readonly SigningBackendService signing = new();
    /// <summary>
    /// Shown until MainWindow_Loaded stores the result of DetectAsync. CanInstall and the signing
    /// status both read it.
    /// </summary>
    private SigningBackendInfo backend = new() { Status = "Checking the signing backend…" };
    private PreparedIpa? prepared;
    /// <summary>
    /// The certificate's path and password, and the profile path, are held only in memory and are
    /// passed to the backend when an install starts.
    /// </summary>
    private string? certificatePath, certificatePassword, profilePath;
    private SigningCertificateInfo? certificate;
    private AppleAccountInfo? appleAccount;
    /// <summary>
    /// The Apple ID and password are kept only after a successful sign-in, because each install
    /// passes them to the backend. appleFailureStatus holds the last failed or cancelled outcome.
    /// </summary>
    private string? appleId, applePassword, appleFailureStatus;
    private bool signingIn, installing, progressVisible, success, quickBusy;
    private double progress, quickProgress;
    private string status = "", stage = "", details = "", quickStatus = "Choose an app to download and prepare.";

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Detection finishes before the update check begins. Any failure of the update check is
    /// swallowed, so the window works offline.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        backend = await signing.DetectAsync();
        try
        {
            var update = await UpdateCheckerService.CheckAsync();
            if (update.UpdateAvailable &&
                MessageBox.Show(this, $"VallaNex {update.LatestVersion} is available (this is {update.CurrentVersion}). Open the release page?", "Update available", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                Process.Start(new ProcessStartInfo(update.ReleaseUrl) { UseShellExecute = true });
            }
        }
        catch
        {
            // Offline, rate-limited or unrecognised: the update check stays silent.
        }
    }

    /// <summary>
    /// Returns (connected, text). After a failed or cancelled sign-in the text says so until a
    /// later sign-in succeeds and clears appleFailureStatus.
    /// </summary>
    public (bool, string) V14GetAppleAccountState() =>
        appleAccount is not null
            ? (true, $"Connected · {appleAccount.TeamName}")
            : (false, appleFailureStatus ?? "Not connected");

    /// <summary>
    /// Needs an unexpired certificate and a chosen profile. Otherwise a signed-in Apple Account is
    /// the only way to sign.
    /// </summary>
    private bool CertificateReady => certificate is { IsExpired: false } && profilePath is not null;

    /// <summary>
    /// An install needs a prepared IPA, no install running, an available backend and at least one
    /// ready signing method.
    /// </summary>
    private bool CanInstall => prepared is not null && !installing && backend.IsAvailable && (CertificateReady || appleAccount is not null);

    /// <summary>
    /// Only copies the current fields into a record and changes nothing. All state changes happen
    /// in the other members.
    /// </summary>
    public V14WorkflowSnapshot V14ReadWorkflowSnapshot()
    {
        // The first matching case wins. A missing backend hides both methods, and a ready
        // certificate takes precedence over a signed-in account, the same order InstallAsync uses.
        var signingStatus =
            !backend.IsAvailable ? backend.Status + ". " + backend.Details :
            CertificateReady ? "Signing with your certificate and provisioning profile." :
            appleAccount is not null ? $"Signing with your Apple Account ({appleAccount.TeamName})." :
            "Sign in to an Apple Account, or choose a certificate and a provisioning profile.";
        return new V14WorkflowSnapshot(
            installing,
            prepared is not null,
            prepared?.Name ?? "",
            prepared?.Path ?? "",
            CanInstall,
            prepared?.BundleId ?? "",
            prepared?.Version ?? "",
            prepared?.FileSize ?? "",
            signingStatus,
            certificate is null ? "none chosen" : $"{certificate.Subject} · expires {certificate.NotAfter:d}{(certificate.IsExpired ? " (expired)" : "")}",
            profilePath is null ? "none chosen" : Path.GetFileName(profilePath),
            status,
            progressVisible,
            progress,
            success,
            stage,
            details,
            quickProgress,
            quickStatus,
            quickBusy);
    }

    public bool V14PrepareIpa(string path)
    {
        // The prepared IPA can't be replaced while an install runs, and a path that doesn't exist
        // is refused.
        if (installing || !File.Exists(path))
        {
            return false;
        }

        try
        {
            // Any exception from reading the metadata or the size returns false and keeps the
            // previously prepared IPA.
            var (name, bundleId, version) = IpaLibraryService.ReadIpaMetadata(path);
            // 1048576 bytes make one MiB, so 5,452,595 bytes shows as 5.2 MB.
            prepared = new PreparedIpa(path, name, bundleId, version, $"{new FileInfo(path).Length / 1048576.0:0.0} MB");
        }
        catch
        {
            return false;
        }

        // A new IPA clears the previous install's progress, result and messages.
        progressVisible = success = false;
        progress = 0;
        status = stage = details = "";
        return true;
    }

    public bool V14StartPreparedInstall()
    {
        if (!CanInstall || prepared is null)
        {
            return false;
        }

        // This call blocks the calling thread until the device read finishes.
        var device = new DeviceManager().GetConnectedDevice();
        if (device is null)
        {
            status = "No device connected. Connect, unlock and trust this computer.";
            return false;
        }

        // The task is not awaited. InstallAsync reports its outcome through the fields, and true
        // only means the install has started.
        _ = InstallAsync(prepared, device);
        return true;
    }

    private async Task InstallAsync(PreparedIpa ipa, DeviceInfo device)
    {
        // These fields are set before the first await, so the flag is already raised when
        // V14StartPreparedInstall returns and a second start sees CanInstall false.
        installing = progressVisible = true;
        success = false;
        progress = 0;
        status = "";
        stage = "Starting the signing backend";
        details = $"{ipa.Name} → {device.Name}";
        // The signing method is fixed when the install starts, so choosing a certificate during
        // the run doesn't change which credentials it uses.
        var useCertificate = CertificateReady;
        try
        {
            // The certificate route passes the certificate password plus the certificate and
            // profile paths. The account route passes the Apple ID and password and no paths.
            var result = await signing.InstallAsync(
                ipa.Path,
                device.Udid,
                useCertificate ? [certificatePassword ?? ""] : [appleId ?? "", applePassword ?? ""],
                useCertificate ? certificatePath : null,
                useCertificate ? profilePath : null,
                (percent, text) =>
                {
                    // Stores only the latest percent and stage. The workspace picks them up on its
                    // next snapshot.
                    progress = percent;
                    stage = text;
                });
            success = result.Success;
            status = result.Success ? $"{ipa.Name} was installed on {device.Name}." : result.Error;
        }
        catch (Exception exception)
        {
            // success stays false here, so the stage reads failed and the history records Failed,
            // with the exception's message as the status.
            status = exception.Message;
        }

        stage = success ? "Installation completed" : "Installation failed";
        if (success)
        {
            progress = 100;
        }
        // installing is cleared only after the outcome is set, so the workspace never shows an
        // idle state together with a stale stage.
        installing = false;
        try
        {
            await InstallationHistoryService.RecordAsync(ipa.Name, success ? "Installed" : "Failed");
        }
        catch
        {
            // The history is a convenience; a failed write never hides the install's outcome.
        }
    }

    public void V14ChooseSigningCertificate()
    {
        var dialog = new OpenFileDialog { Title = "Choose a signing certificate", Filter = "Signing certificates (*.p12;*.pfx)|*.p12;*.pfx" };
        // Cancelling either the file dialog or the password prompt leaves the current certificate
        // choice unchanged.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var password = PromptWindow.Ask(this, "Certificate password", "Enter the password of " + Path.GetFileName(dialog.FileName) + ".", secret: true);
        if (password is null)
        {
            return;
        }

        var info = new SigningCertificateManager().ReadCertificate(dialog.FileName, password);
        // An unreadable or expired certificate is rejected with a warning, and the earlier choice
        // stays in place.
        if (info is null || info.IsExpired)
        {
            MessageBox.Show(this,
                info is null ? "The certificate could not be read. Check the file and its password." : $"This certificate expired on {info.NotAfter:d}. Choose a valid one.",
                "Signing certificate", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // All three fields change together, and only after a valid, unexpired read.
        certificatePath = dialog.FileName;
        certificatePassword = password;
        certificate = info;
    }

    public void V14ChooseProvisioningProfile()
    {
        var dialog = new OpenFileDialog { Title = "Choose a provisioning profile", Filter = "Provisioning profiles (*.mobileprovision)|*.mobileprovision" };
        // Cancelling keeps the previously chosen profile.
        if (dialog.ShowDialog(this) == true)
        {
            profilePath = dialog.FileName;
        }
    }

    public async void V14OpenAppleAccount()
    {
        // Sign-in awaits the backend, so a second click during that time is ignored instead of
        // opening another sign-in window.
        if (signingIn)
        {
            return;
        }

        // When a session is already active, the same action offers sign-out. This clears the
        // session from memory but leaves any remembered account in Credential Manager.
        if (appleAccount is not null)
        {
            if (MessageBox.Show(this, $"Signed in with team {appleAccount.TeamName} ({appleAccount.TeamId}). Sign out of this session?", "Apple Account", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                appleAccount = null;
                appleId = applePassword = null;
                Workspace.RefreshAppleAccountStatus();
            }
            return;
        }

        string? savedAppleId = null, savedPassword = null;
        try
        {
            savedAppleId = AppleCredentialStore.GetSavedEmail();
            // The password is read only when an Apple ID was saved.
            savedPassword = savedAppleId is null ? null : AppleCredentialStore.GetSavedPassword();
        }
        catch
        {
            // Without Credential Manager the sign-in window simply starts empty.
        }

        var window = new SignInWindow(savedAppleId, savedPassword) { Owner = this };
        if (window.ShowDialog() != true)
        {
            return;
        }

        signingIn = true;
        Workspace.BeginAppleConnectionProgress();
        try
        {
            // Progress text goes to the workspace. The two-factor prompt shows a modal dialog on
            // this thread and returns its answer as a completed task.
            appleAccount = await signing.SignInAsync(
                window.AppleId,
                window.Password,
                text => Workspace.UpdateAppleConnectionProgress(text),
                prompt =>
                {
                    Workspace.UpdateAppleConnectionProgress(prompt, waitingForTwoFactor: true);
                    var code = PromptWindow.Ask(this, "Verification code", prompt, secret: false);
                    Workspace.UpdateAppleConnectionProgress("Checking the verification code...");
                    return Task.FromResult(code);
                });
            // The Apple ID and password are stored only after SignInAsync succeeds, so a failed
            // attempt leaves no half-set session.
            appleId = window.AppleId;
            applePassword = window.Password;
            appleFailureStatus = null;
            // Remembering the account is optional. A failure to save only warns, and the session
            // stays signed in.
            if (window.Remember)
            {
                try
                {
                    AppleCredentialStore.Save(appleId, applePassword);
                }
                catch (Exception exception)
                {
                    MessageBox.Show(this, "Signed in, but the account could not be remembered: " + exception.Message, "Apple Account", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled sign-in sets the status without showing a message box.
            appleFailureStatus = "Sign-in cancelled";
        }
        catch (Exception exception)
        {
            appleFailureStatus = "Sign-in failed";
            // Other failures are turned into advice text by AppleAuthenticationAdvice before being
            // shown.
            MessageBox.Show(this, AppleAuthenticationAdvice.Describe(exception.Message), "Apple Account", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Always runs, so the workspace's progress indicator closes and sign-in can be tried
            // again whatever happened.
            signingIn = false;
            Workspace.FinishAppleConnectionProgress();
        }
    }

    public async Task V14StartQuickInstallAsync(string appId, bool nightly)
    {
        quickBusy = true;
        quickProgress = 0;
        quickStatus = "Looking up the release…";
        try
        {
            var catalog = await InstallerCatalogService.LoadCatalogAsync();
            // The catalog is reloaded from disk on every quick install. An unknown id throws into
            // the catch below.
            var app = catalog.Apps.FirstOrDefault(item => item.Id == appId)
                ?? throw new InvalidOperationException(appId + " is not in the installer catalog.");
            var installer = new InstallerCatalogService();
            var download = await installer.ResolveAsync(app, nightly);
            quickStatus = $"Downloading {app.Name} {download.Version}…";
            // The callback writes quickProgress directly, and the snapshot picks up each value.
            var path = await installer.DownloadAsync(download, percent => quickProgress = percent);
            // V14PrepareIpa refuses while another install runs, so a download that finishes during
            // an install fails here and its file remains in Downloads.
            if (!V14PrepareIpa(path))
            {
                throw new InvalidOperationException($"The downloaded {app.Name} IPA could not be prepared.");
            }

            quickProgress = 100;
            // Installs automatically only when an Apple Account is signed in, because && skips
            // V14StartPreparedInstall otherwise. A start that is refused falls back to the review
            // message.
            quickStatus = appleAccount is not null && V14StartPreparedInstall()
                ? $"{app.Name} {download.Version} is being signed and installed."
                : $"{app.Name} {download.Version} is ready. Review it, then sign and install.";
        }
        catch (Exception exception)
        {
            quickStatus = "Quick install failed: " + exception.Message;
            // After setting the status for the workspace, the exception is still rethrown to the
            // caller.
            throw;
        }
        finally
        {
            quickBusy = false;
        }
    }

    public void V14OpenExisting(string tag)
    {
        // Unrecognised tags do nothing.
        switch (tag)
        {
            case "installed":
                var installed = new InstalledAppsWindow { Owner = this };
                // A path is used only when the dialog returns true. Otherwise PrepareChosen
                // receives null and does nothing.
                PrepareChosen(installed.ShowDialog() == true ? installed.ReinstallIpaPath : null);
                break;
            case "library":
                var library = new IpaLibraryWindow { Owner = this };
                PrepareChosen(library.ShowDialog() == true ? library.SelectedIpaPath : null);
                break;
            case "refresh":
                var refresh = new RefreshManagerWindow { Owner = this };
                PrepareChosen(refresh.ShowDialog() == true ? refresh.SelectedIpaPath : null);
                break;
            case "device":
                new DeviceDashboardWindow { Owner = this }.ShowDialog();
                break;
            case "history":
                OpenHistory();
                break;
            // Three tags share the pairing scan, and three tags share the settings window.
            case "pairing" or "sidestore-pairing" or "sidestore":
                ShowPairingScan();
                break;
            case "settings" or "appearance" or "sidestore-advanced":
                new SettingsWindow(appleAccount is not null) { Owner = this }.ShowDialog();
                break;
        }
    }

    private void PrepareChosen(string? path)
    {
        // A null or blank path is skipped silently. Only a real path that fails preparation shows
        // a warning.
        if (!string.IsNullOrWhiteSpace(path) && !V14PrepareIpa(path))
        {
            MessageBox.Show(this, "That IPA could not be prepared. Ensure it exists and contains a valid app Info.plist.", "Invalid IPA", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenHistory()
    {
        if (!File.Exists(InstallationHistoryService.HistoryPath))
        {
            MessageBox.Show(this, "No installation activity has been recorded yet.", "Activity", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // UseShellExecute opens the JSON file with whatever program Windows associates with
            // it.
            Process.Start(new ProcessStartInfo(InstallationHistoryService.HistoryPath) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "Couldn't open the history file: " + exception.Message, "Activity", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void ShowPairingScan()
    {
        var result = await new PairingManager().ScanAsync();
        // Only SideStore and LiveContainer are listed, matched by display name ignoring case.
        var apps = result.Apps
            .Where(app => app.Name.Equals("SideStore", StringComparison.OrdinalIgnoreCase) ||
                          app.Name.Equals("LiveContainer", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // A failed scan reports its error first. Otherwise the text either lists the matching apps
        // or says neither is installed.
        var text =
            !result.Success ? "The pairing scan failed: " + result.Error :
            apps.Length == 0 ? "Neither SideStore nor LiveContainer is installed on the device." :
            "Found on the device:\n\n" + string.Join("\n\n", apps.Select(app => $"{app.Name}\n{app.BundleId}\n{app.Path}"));
        MessageBox.Show(this, text, "Pairing tools", MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    public void V14ShowNative() => Workspace.ShowNativeSelection();
}
