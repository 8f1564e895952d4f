/*
 * Carries one update check's outcome: running and released versions, link, update flag.
 */
using System;

namespace VallaNex
{
    public sealed record UpdateCheckResult(
        Version CurrentVersion,
        Version LatestVersion,
        string ReleaseUrl,
        bool UpdateAvailable);
}
