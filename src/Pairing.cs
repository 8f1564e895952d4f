/*
 * Carries the outcome of a pairing operation: a success flag, output and error text, and app
 * statuses, all defaulting to empty rather than null.
 */
using System.IO;

namespace VallaNex;

public sealed record PairingAppStatus(
    string Name,
    string BundleId,
    string Path);

public sealed class PairingOperationResult
{
    public bool Success { get; init; }

    public string Output { get; init; } = "";

    public string Error { get; init; } = "";

    public IReadOnlyList<PairingAppStatus> Apps { get; init; } =
        Array.Empty<PairingAppStatus>();
}
