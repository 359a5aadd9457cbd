/*
 * Checks that AppUpdateService.CheckAsync, reading a local JSON manifest, reports a manifest
 * version of 2.0.2 as successful with no update, and reports 2.0.3 as an update carrying that
 * parsed version.
 */
using ZenviRix.AuditSystem.Models;
using ZenviRix.AuditSystem.Services;

namespace ZenviRix.AuditSystem.Tests;

public class AppUpdateServiceTests
{
    [Fact]
    public async Task LocalManifest_OffersOnlyANewerVersionThanTheApp()
    {
        // A fresh GUID in the name keeps concurrent runs from sharing a manifest; the finally
        // block deletes it whether or not the asserts pass.
        var manifest = Path.Combine(Path.GetTempPath(), $"update-{Guid.NewGuid():N}.json");
        var options = new ApplicationOptions { EnableUpdateCheck = true, UpdateManifestLocation = manifest };
        try
        {
            File.WriteAllText(manifest, """{ "Version": "2.0.2" }""");
            var same = await AppUpdateService.CheckAsync(options);
            // The same file is rewritten between the two checks, so the second result depends on
            // CheckAsync reading the manifest again.
            File.WriteAllText(manifest, """{ "Version": "2.0.3", "DownloadLocation": "https://localhost/setup.exe" }""");
            var newer = await AppUpdateService.CheckAsync(options);

            Assert.True(same.IsSuccess && !same.HasUpdate, same.Message);
            Assert.True(newer.HasUpdate);
            Assert.Equal(new Version(2, 0, 3), newer.Version);
        }
        finally
        {
            File.Delete(manifest);
        }
    }
}
