/*
 * VerifyBeforeRefreshAsync accepts a saved IPA only when the bundle ID matches, ignoring case, and
 * the file still exists unchanged. Each kind of failure has its own exception type.
 */
using System.IO;

namespace VallaNex.Tests;

public class RefreshManagerServiceTests
{
    [Fact]
    public async Task Verify_refuses_a_mismatched_bundle_a_missing_copy_and_a_changed_copy()
    {
        var entry = await new IpaLibraryService().ImportAsync(TestEnvironment.MakeIpa(("CFBundleIdentifier", "com.test.verify")));

        await RefreshManagerService.VerifyBeforeRefreshAsync(entry, "COM.TEST.VERIFY");
        await Assert.ThrowsAsync<InvalidOperationException>(() => RefreshManagerService.VerifyBeforeRefreshAsync(entry, "com.test.other"));
        // Appending bytes changes the file's hash. This check runs before the delete so that the
        // changed-content case gets tested.
        File.AppendAllText(entry.FilePath, "changed");
        await Assert.ThrowsAsync<InvalidDataException>(() => RefreshManagerService.VerifyBeforeRefreshAsync(entry, "com.test.verify"));
        File.Delete(entry.FilePath);
        await Assert.ThrowsAsync<FileNotFoundException>(() => RefreshManagerService.VerifyBeforeRefreshAsync(entry, "com.test.verify"));
    }
}
