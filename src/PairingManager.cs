/*
 * Runs the pairing backend's scan, which lists the device's apps with their data-container paths
 * for pairing files. A missing backend or a failed scan gives an unsuccessful result, not a throw.
 */
using System.IO;

namespace VallaNex;

public sealed class PairingManager
{
    private readonly string executable = AppPaths.PairingBackendExecutable;

    public async Task<PairingOperationResult> ScanAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(executable))
        {
            return new PairingOperationResult { Error = "The pairing backend could not be found. Place pairing-backend.exe in the tools folder." };
        }

        var result = await BackendProcessRunner.RunAsync(executable, ["scan"], cancellationToken: cancellationToken);
        if (result.ExitCode != 0)
        {
            return new PairingOperationResult { Output = result.Output, Error = result.FailureText };
        }

        return new PairingOperationResult
        {
            Success = true,
            Output = result.Output,
            Error = result.Error,
            Apps = result.Output
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split('\t'))
                .Where(fields => fields.Length == 3)
                .Select(fields => new PairingAppStatus(fields[0], fields[1], fields[2]))
                .ToArray()
        };
    }
}
