/*
 * Runs a backend executable: writes the given lines to its standard input, hands each line of
 * standard output to a callback as it arrives (a reply the callback returns is written back to
 * standard input), collects standard error and returns the exit code. An exception from the
 * callback, or the caller's cancellation, stops the backend and its children.
 */
using System.Diagnostics;
using System.Text;

namespace VallaNex;

public sealed record BackendRunResult(int ExitCode, string Output, string Error)
{
    /// <summary>
    /// The backend's error text, or its exit code when it printed none.
    /// </summary>
    public string FailureText => string.IsNullOrWhiteSpace(Error) ? $"The backend exited with code {ExitCode}." : Error;
}

public static class BackendProcessRunner
{
    public static async Task<BackendRunResult> RunAsync(
        string executable,
        IEnumerable<string> arguments,
        IEnumerable<string>? input = null,
        Func<string, Task<string?>>? onLine = null,
        CancellationToken cancellationToken = default)
    {
        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("The backend could not be started.");
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        var output = new StringBuilder();
        try
        {
            foreach (var line in input ?? [])
            {
                await process.StandardInput.WriteLineAsync(line);
            }
            await process.StandardInput.FlushAsync(cancellationToken);

            while (await process.StandardOutput.ReadLineAsync(cancellationToken) is { } line)
            {
                output.AppendLine(line);
                if (onLine is not null && await onLine(line) is { } reply)
                {
                    await process.StandardInput.WriteLineAsync(reply);
                    await process.StandardInput.FlushAsync(cancellationToken);
                }
            }

            await process.WaitForExitAsync(cancellationToken);
        }
        catch
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch
            {
                // The backend has already exited.
            }
            throw;
        }

        return new BackendRunResult(process.ExitCode, output.ToString(), (await error).Trim());
    }
}
