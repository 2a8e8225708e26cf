/*
 * Runs LauncherForm end to end against the local update site. Each test gets its own install
 * folder, writes a launcher config and a site version file, drives the form through RunLauncher,
 * and then checks the files it left and whether the main app started. Two tests skip the window.
 * One checks the LauncherConfig name and parse rules. The other calls the form's private version
 * check by reflection on a bare object, to prove that malformed site version files are refused.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using Launcher;

namespace UpdateTests;

public class LauncherTests(SiteFixture site) : SiteTests(site)
{
    /// <summary>
    /// A site version file has two lines. The first is the main executable's path inside the
    /// install folder, under App/. The second holds three pipe-separated fields, the last of which
    /// must be true or false.
    /// </summary>
    private const string SiteVersion100 = "App/POS.exe\n1.0.0|first|false\n";

    [Fact]
    public void FirstRunAsksForAppNameUntilTheSiteKnowsIt()
    {
        Setup();
        // With no config, the launcher must ask for the app name.
        File.Delete(LauncherConfig.ConfigPath);
        SiteVersion(App, SiteVersion100);
        InstallPos("1.0.0");

        // The first answer names an app the site has no version file for, so the prompt comes
        // back. The count (2, 1) means two name prompts and one other dialog that the harness
        // closed.
        var seen = RunLauncher(App + "-unknown", App);

        Assert.Equal((2, 1), seen);
        Assert.Equal(App, LauncherConfig.Load()!.AppName);
        // After a successful check the launcher records the main executable path in
        // launcher.state, for use when the site is unreachable.
        Assert.Equal("App/POS.exe", File.ReadAllText(InDir("launcher.state")));
    }

    [Fact]
    public void NewerVersionOnTheSiteRunsUpdateWorkerThroughToTheMainApp()
    {
        Setup();
        LauncherConfig.Create(App).Save();
        InstallPos("1.0.0");
        // The real worker executable is needed because the launcher hands the 1.0.0 to 1.1.0
        // update over to it.
        File.Copy(Path.Combine(Bin, "UpdateWorker.exe"), InDir("UpdateWorker.exe"));
        Publish("1.1.0", new() { ["App/added.txt"] = "new" });

        Assert.Equal((0, 0), RunLauncher());

        Assert.True(PosStarted("1.1.0"));
        Assert.Equal("1.1.0", File.ReadAllText(InDir("version.txt")));
        Assert.Equal("new", File.ReadAllText(InDir("App/added.txt")));
    }

    [Fact]
    public void UpToDateStartsTheMainApp()
    {
        Setup();
        LauncherConfig.Create(App).Save();
        SiteVersion(App, SiteVersion100);
        InstallPos("1.0.0");

        Assert.Equal((0, 0), RunLauncher());

        Assert.True(PosStarted("1.0.0"));
    }

    [Fact]
    public void UnreachableSiteStartsTheMainAppFromLauncherState()
    {
        Setup();
        LauncherConfig.Create(App).Save();
        InstallPos("1.0.0");
        Install("launcher.state", "App/POS.exe");
        // Binding to port 0 and stopping right away leaves a free port that nothing listens on.
        // The launcher's check then fails to connect and must fall back to launcher.state. The
        // next test's Setup resets the variable.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("LAUNCHER_UPDATE_ROOT_URL", $"https://localhost:{closedPort}/");

        Assert.Equal((0, 0), RunLauncher());

        Assert.True(PosStarted("1.0.0"));
        Assert.Contains("App/POS.exe", File.ReadAllText(InDir("launcher.log")));
    }

    [Fact]
    public void StagedUpdateWorkerIsAppliedOnlyWhenItsHashMatches()
    {
        Setup();
        LauncherConfig.Create(App).Save();
        SiteVersion(App, SiteVersion100);
        InstallPos("1.0.0");
        Install("UpdateWorker.exe", "old worker");
        // A staged worker whose manifest hash matches the payload replaces the installed one. That
        // leaves one backup folder with the selfupdate_ prefix marked success and removes the
        // staging folder.
        Stage("2.0.0", "new worker", Hash("new worker"));

        RunLauncher();

        Assert.Equal("new worker", File.ReadAllText(InDir("UpdateWorker.exe")));
        Assert.Equal("success", BackupStatus("selfupdate_"));
        Assert.False(Directory.Exists(InDir(".selfupdate")));

        // The hash is of different text, so this staging is refused. It stays in place with its
        // ready.flag, the worker is unchanged, and no second backup folder is made.
        Stage("3.0.0", "bad worker", Hash("other"));

        RunLauncher();

        Assert.Equal("new worker", File.ReadAllText(InDir("UpdateWorker.exe")));
        Assert.True(File.Exists(InDir(".selfupdate/3.0.0/ready.flag")));
        Assert.Single(Directory.GetDirectories(InDir("backup")));
    }

    private void Stage(string version, string content, string hash)
    {
        // The staging layout is the payload file, a manifest in the form Manifest.FromTxt reads
        // (version line, [FILES], path|hash|size), and a ready.flag holding the version.
        // content.Length is the byte size only for ASCII content.
        Install($".selfupdate/{version}/payload/UpdateWorker.exe", content);
        Install($".selfupdate/{version}/manifest.txt", $"{version}\n[FILES]\nUpdateWorker.exe|{hash}|{content.Length}\n");
        Install($".selfupdate/{version}/ready.flag", version);
    }

    [Fact]
    public void LauncherConfigRules()
    {
        // Refused names are whitespace only, 81 characters, a slash, and the dot names.
        foreach (string bad in new[] { " ", new string('a', 81), "a/b", ".", ".." })
            Assert.Throws<InvalidDataException>(() => LauncherConfig.Create(bad));

        // A truncated JSON config must surface as InvalidDataException, not as a parser exception.
        File.WriteAllText(LauncherConfig.ConfigPath, "{ \"AppName\": ");
        Assert.Throws<InvalidDataException>(() => LauncherConfig.Load());

        // Surrounding spaces are trimmed before the name is saved.
        LauncherConfig.Create(" Shop ").Save();
        Assert.Equal("Shop", LauncherConfig.Load()!.AppName);
    }

    [Fact]
    public async Task RemoteVersionChecksRefuseBadVersionFiles()
    {
        Setup();
        var cases = new Dictionary<string, string?>
        {
            ["outside"] = "App/../POS.exe\n1.0.0|d|false",
            ["notInApp"] = "POS.exe\n1.0.0|d|false",
            ["oneLine"] = "App/POS.exe",
            ["twoFields"] = "App/POS.exe\n1.0.0|d",
            ["critical"] = "App/POS.exe\n1.0.0|d|yes",
            ["missing"] = null,
        };
        // The method is private, so it is reached by reflection. It runs on an object whose
        // constructor never ran, so no window or controls are created.
        var method = typeof(LauncherForm).GetMethod("GetRemoteVersionInfoAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var form = FormatterServices.GetUninitializedObject(typeof(LauncherForm));
        foreach (var item in cases)
        {
            // The missing case writes no file, so the site has no version file for that app.
            if (item.Value != null) SiteVersion(App + item.Key, item.Value);
            var config = LauncherConfig.Create(App + item.Key);
            var ex = await Record.ExceptionAsync(() => (Task)method.Invoke(form, new object[] { config }));
            // The case key goes into the message so a failure names the broken case.
            Assert.True(ex is InvalidDataException, item.Key + ": " + ex);
        }
    }
}
