/*
 * Drives UpdateManager directly against releases published to the local site. It checks that a
 * release is applied with a backup and the main app started, and that an unchanged release only
 * syncs version.txt. Worker files are staged rather than installed, any failure leaves the install
 * folder as it was, and protected or escaping paths are refused.
 */
using Update.Updater;

namespace UpdateTests;

public class UpdateWorkerTests(SiteFixture site) : SiteTests(site)
{
    /// <summary>
    /// The arguments are the target version, the install folder, this app's site URL and the main
    /// executable's relative path. Progress reports are ignored.
    /// </summary>
    private Task Update(string version, string mainAppExe = "App/POS.exe") =>
        new UpdateManager(version, Dir, BaseUrl, mainAppExe).StartUpdateAsync((message, progress) => { });

    /// <summary>
    /// Release 1.0.0 has one file the next release changes and one it deletes.
    /// </summary>
    private void InstallRelease100()
    {
        InstallPos("1.0.0");
        Install("App/changed.txt", "old");
        Install("App/gone.txt", "gone");
    }

    /// <summary>
    /// Release 1.1.0 changes changed.txt, adds added.txt and deletes gone.txt.
    /// </summary>
    private void PublishRelease110() =>
        Publish("1.1.0", new() { ["App/changed.txt"] = "new", ["App/added.txt"] = "added" }, "App/gone.txt");

    [Fact]
    public async Task ReleaseIsAppliedAndTheMainAppStarted()
    {
        Setup();
        InstallRelease100();
        PublishRelease110();

        await Update("1.1.0");

        Assert.Equal("new", File.ReadAllText(InDir("App/changed.txt")));
        Assert.Equal("added", File.ReadAllText(InDir("App/added.txt")));
        Assert.False(File.Exists(InDir("App/gone.txt")));
        Assert.Equal("1.1.0", File.ReadAllText(InDir("version.txt")));
        // A real change leaves one backup folder marked success.
        Assert.Equal("success", BackupStatus());
        Assert.True(PosStarted("1.1.0"));
    }

    [Fact]
    public async Task NothingChangedSyncsVersionAndStartsTheMainApp()
    {
        Setup();
        InstallPos("1.0.0");
        // A release with no file changes only writes the new version and makes no backup folder.
        Publish("1.0.1", new());

        await Update("1.0.1");

        Assert.Equal("1.0.1", File.ReadAllText(InDir("version.txt")));
        Assert.False(Directory.Exists(InDir("backup")));
        Assert.True(PosStarted("1.0.1"));
    }

    [Fact]
    public async Task UpdateWorkerFilesAreStagedNotInstalled()
    {
        Setup();
        InstallPos("1.0.0");
        Install("UpdateWorker.exe", "old worker");
        // A worker executable in a release is staged under .selfupdate/<version> with its own
        // manifest and ready.flag. It is not copied over the running worker.
        Publish("1.2.0", new() { ["UpdateWorker.exe"] = "new worker" });

        await Update("1.2.0");

        Assert.Equal("old worker", File.ReadAllText(InDir("UpdateWorker.exe")));
        Assert.Equal("new worker", File.ReadAllText(InDir(".selfupdate/1.2.0/payload/UpdateWorker.exe")));
        Assert.Equal("1.2.0", File.ReadAllText(InDir(".selfupdate/1.2.0/ready.flag")));
        Assert.Contains("UpdateWorker.exe|" + Hash("new worker"), File.ReadAllText(InDir(".selfupdate/1.2.0/manifest.txt")));
    }

    [Fact]
    public async Task FailuresLeaveTheInstallFolderAsItWas()
    {
        Setup();
        InstallRelease100();
        PublishRelease110();
        // Overwriting the site's stored copy after publishing makes the download differ from the
        // release. The update fails before any file is replaced or backed up.
        File.WriteAllText(Path.Combine(SiteFixture.Root, App, "1.1.0/App/changed.txt.deploy"), "tampered");

        await Assert.ThrowsAnyAsync<Exception>(() => Update("1.1.0"));

        Assert.Equal("old", File.ReadAllText(InDir("App/changed.txt")));
        Assert.False(File.Exists(InDir("App/added.txt")));
        Assert.False(Directory.Exists(InDir("backup")));

        // Republishing restores the stored copy. A folder named version.txt then makes the final
        // version write fail after the files were applied, so the update has to roll back.
        PublishRelease110();
        File.Delete(InDir("version.txt"));
        Directory.CreateDirectory(InDir("version.txt"));

        await Assert.ThrowsAnyAsync<Exception>(() => Update("1.1.0"));

        Assert.Equal("old", File.ReadAllText(InDir("App/changed.txt")));
        Assert.Equal("gone", File.ReadAllText(InDir("App/gone.txt")));
        Assert.False(File.Exists(InDir("App/added.txt")));
        // The rollback restores changed and deleted files, removes added ones and marks the backup
        // rollback.
        Assert.Equal("rollback", BackupStatus());
    }

    [Fact]
    public async Task ProtectedDeletesAndPathsOutsideTheInstallFolderAreRefused()
    {
        Setup();
        InstallPos("1.0.0");
        // Each path is a delete target in its own release. App/Main.exe is passed as the main
        // executable so it counts as protected too.
        string[] protectedPaths = { "version.txt", "launcher.state", "launcher.config.json", "Launcher.exe", "App/Main.exe",
            "UpdateWorker.exe", "Data/pos.db", "logs/a.log", "config/a.json", "cert/a.pem", "backup/a", "update/a", ".selfupdate/a" };
        for (int i = 0; i < protectedPaths.Length; i++)
        {
            Publish("2.0." + i, new(), protectedPaths[i]);
            var ex = await Assert.ThrowsAsync<InvalidDataException>(() => Update("2.0." + i, "App/Main.exe"));
            // The refusal message must name the offending path.
            Assert.Contains(protectedPaths[i], ex.Message);
        }

        // A main executable path that leaves the install folder or is rooted is refused when the
        // manager is built. A plain http base URL is refused with ArgumentException.
        Assert.Throws<InvalidDataException>(() => new UpdateManager("1.0.0", Dir, BaseUrl, "../POS.exe"));
        Assert.Throws<InvalidDataException>(() => new UpdateManager("1.0.0", Dir, BaseUrl, "/tmp/POS.exe"));
        Assert.Throws<ArgumentException>(() => new UpdateManager("1.0.0", Dir, "http://localhost/", "App/POS.exe"));
    }
}
