/*
 * Runs in the shared-state collection against the app's real config and store. LocalBackup must
 * write a temporary zip whose entries include the config file and the store. A second zip holding
 * only an unrelated entry must then be refused by LocalRestore. The finally block deletes both
 * temporary files, even when an assertion fails.
 */
using System.IO.Compression;
using ServiceLib.Services;

namespace ServiceLib.Tests.Base;

[Collection(SharedStateCollection.Name)]
public class BackupTests
{
    [Fact]
    public async Task BackupZipsTheConfigAndTheStoreAndRestoreRefusesAZipWithoutTheConfig()
    {
        var zip = Path.Combine(Path.GetTempPath(), $"backup-{Guid.NewGuid()}.zip");
        var foreign = Path.Combine(Path.GetTempPath(), $"foreign-{Guid.NewGuid()}.zip");
        try
        {
            Assert.True(await BackupService.LocalBackup(zip));
            using (var archive = ZipFile.OpenRead(zip))
            {
                Assert.NotNull(archive.GetEntry(Global.ConfigFileName));
                Assert.NotNull(archive.GetEntry(Global.ConfigDbFileName));
            }

            using (var archive = ZipFile.Open(foreign, ZipArchiveMode.Create))
            {
                archive.CreateEntry("other.txt");
            }
            Assert.False(await BackupService.LocalRestore(foreign));
        }
        finally
        {
            File.Delete(zip);
            File.Delete(foreign);
        }
    }
}
