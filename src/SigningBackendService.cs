/*
 * Talks to the Rust signing backend at AppPaths.BackendExecutable: detects it and its version,
 * signs in to an Apple Account (with the two-factor code asked of the caller) and signs and
 * installs an IPA on a device, reporting each stage as the backend prints it.
 */
using System.Globalization;
using System.IO;

namespace VallaNex;

public sealed class SigningBackendService
{
    private readonly string executable = AppPaths.BackendExecutable;

    public async Task<SigningBackendInfo> DetectAsync()
    {
        var info = new SigningBackendInfo { ExecutablePath = executable };
        if (!File.Exists(executable))
        {
            info.Status = "Signing backend missing";
            info.Details = "Place signing-backend.exe in the tools folder beside VallaNex.";
            return info;
        }

        try
        {
            var result = await BackendProcessRunner.RunAsync(executable, ["--version"]);
            info.Version = result.Output.Trim();
            info.IsAvailable = result.ExitCode == 0;
            info.Status = info.IsAvailable ? "Signing backend ready" : "Signing backend failed to start";
            info.Details = info.IsAvailable ? "Version " + info.Version : result.Error;
        }
        catch (Exception exception)
        {
            info.Status = "Signing backend failed to start";
            info.Details = exception.Message;
        }
        return info;
    }

    /// <summary>
    /// Signs in with the backend's login command. requestCode receives the backend's two-factor
    /// prompt and returns the code, or null when the user cancels, which stops the backend and
    /// throws OperationCanceledException. A failure throws with the backend's error text.
    /// </summary>
    public async Task<AppleAccountInfo> SignInAsync(
        string appleId,
        string password,
        Action<string> onStage,
        Func<string, Task<string?>> requestCode,
        CancellationToken cancellationToken = default)
    {
        AppleAccountInfo? account = null;
        var result = await BackendProcessRunner.RunAsync(
            executable,
            ["login"],
            [appleId, password],
            async line =>
            {
                var (kind, text) = SplitLine(line);
                switch (kind)
                {
                    case "STAGE":
                        onStage(text);
                        break;
                    case "2FA":
                        return await requestCode(text) ?? throw new OperationCanceledException("Sign-in cancelled.");
                    case "TEAM":
                        var (teamId, teamName) = SplitLine(text);
                        account = new AppleAccountInfo
                        {
                            IsConnected = true,
                            Status = "Connected",
                            TeamId = teamId,
                            TeamName = teamName,
                            Details = $"Team {teamName} ({teamId})"
                        };
                        break;
                }
                return null;
            },
            cancellationToken);

        if (result.ExitCode != 0 || account is null)
        {
            throw new InvalidOperationException(result.FailureText);
        }
        return account;
    }

    /// <summary>
    /// Signs and installs an IPA. secrets are the certificate's password when a certificate is
    /// given, else the Apple ID and password. progress receives each PROGRESS line's percentage
    /// and stage.
    /// </summary>
    public async Task<SigningResult> InstallAsync(
        string ipaPath,
        string udid,
        IReadOnlyList<string> secrets,
        string? certificatePath = null,
        string? profilePath = null,
        Action<int, string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        List<string> arguments = ["install", "--ipa", ipaPath, "--udid", udid];
        if (certificatePath is not null && profilePath is not null)
        {
            arguments.AddRange(["--certificate", certificatePath, "--profile", profilePath]);
        }

        var outputPath = "";
        var result = await BackendProcessRunner.RunAsync(
            executable,
            arguments,
            secrets,
            line =>
            {
                var (kind, text) = SplitLine(line);
                if (kind == "OUTPUT")
                {
                    outputPath = text;
                }
                else if (kind == "PROGRESS")
                {
                    var (percent, stage) = SplitLine(text);
                    if (int.TryParse(percent, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                    {
                        progress?.Invoke(Math.Clamp(value, 0, 100), stage);
                    }
                }
                return Task.FromResult<string?>(null);
            },
            cancellationToken);

        return new SigningResult
        {
            Success = result.ExitCode == 0,
            OutputPath = outputPath,
            Output = result.Output,
            Error = result.ExitCode == 0 ? result.Error : result.FailureText
        };
    }

    /// <summary>
    /// Splits "KIND rest of line" at the first space.
    /// </summary>
    private static (string Kind, string Text) SplitLine(string line)
    {
        var space = line.IndexOf(' ');
        return space < 0 ? (line.Trim(), "") : (line[..space], line[(space + 1)..].Trim());
    }
}
