/*
 * Shared harness for the update tests. SiteFixture starts the local update site script once, reads
 * its URL from the first output line, and kills it and deletes the scratch folder at the end.
 * SiteTests gives each test its own app name, install folder and site folder, and points the code
 * under test at them through process-wide environment variables. It also offers helpers to
 * install, publish, hash and wait for the main app. RunLauncher runs LauncherForm on one shared
 * STA thread and answers its dialogs from a timer. Parallel runs are disabled because the
 * environment variables and the UI thread are shared by every test.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using Launcher;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpdateTests;

/// <summary>Starts the update-site stand-in on a free port for all tests, and ends it by its id.</summary>
public sealed class SiteFixture : IDisposable
{
    /// <summary>
    /// The process id keeps concurrent test runs from sharing a scratch folder.
    /// </summary>
    public static readonly string Scratch = Path.Combine(Path.GetTempPath(), "UpdateTests-" + Process.GetCurrentProcess().Id);
    public static readonly string Root = Path.Combine(Scratch, "site");
    public readonly string Url;
    private readonly Process _server;

    public SiteFixture()
    {
        // Walks up from the output folder until it finds the folder holding Program.slnx, which is
        // where the script paths are rooted.
        string repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "Program.slnx"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'))!;
        Directory.CreateDirectory(Root);
        // Port 0 lets the script choose a free port, and it reports its URL on standard output.
        _server = Run(Path.Combine(repo, "stubs/update-server/serve.py"), "--root", Root, "--port", "0");
        // A null first line means the script exited before serving.
        Url = _server.StandardOutput.ReadLine() ?? throw new InvalidOperationException("update site did not start");
        Publisher = Path.Combine(repo, "stubs/update-server/publish.py");
    }

    public string Publisher { get; }

    public static Process Run(params string[] pythonArgs)
    {
        var info = new ProcessStartInfo("python3", string.Join(" ", pythonArgs.Select(arg => '"' + arg + '"')))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        var process = Process.Start(info)!;
        // Standard error is drained asynchronously and discarded so a full pipe cannot stall the
        // child process.
        process.ErrorDataReceived += (s, e) => { };
        process.BeginErrorReadLine();
        return process;
    }

    public void Dispose()
    {
        // Waiting after Kill ensures the server has released the scratch folder before the delete.
        // A delete that still fails with IOException is ignored.
        _server.Kill();
        _server.WaitForExit();
        try { Directory.Delete(Scratch, true); } catch (IOException) { }
    }
}

/// <summary>
/// Every class in the site collection shares one SiteFixture, so the server starts only once per
/// run.
/// </summary>
[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<SiteFixture> { }

/// <summary>One AppName per test: its install folder under the scratch install root, and its site folder.</summary>
[Collection("site")]
public abstract class SiteTests(SiteFixture site)
{
    protected static readonly string Bin = AppContext.BaseDirectory;
    protected readonly SiteFixture Site = site;
    protected string App = "", Dir = "", BaseUrl = "";

    /// <summary>
    /// CallerMemberName makes the test method's name the app name, so every test has separate
    /// install and site folders.
    /// </summary>
    protected void Setup([CallerMemberName] string app = "")
    {
        App = app;
        string installRoot = Path.Combine(SiteFixture.Scratch, "install");
        // The trailing slash keeps Dir usable as a folder prefix.
        Dir = Path.Combine(installRoot, app) + "/";
        BaseUrl = Site.Url + app + "/";
        Directory.CreateDirectory(Dir);
        // These variables reset anything an earlier test changed, such as the closed-port URL.
        Environment.SetEnvironmentVariable("LAUNCHER_UPDATE_ROOT_URL", Site.Url);
        Environment.SetEnvironmentVariable("LAUNCHER_INSTALL_ROOT", installRoot);
    }

    protected string InDir(string path) => Path.Combine(Dir, path);

    protected void Install(string path, string content) => Write(Dir, path, content);

    private static void Write(string root, string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path))!);
        File.WriteAllText(Path.Combine(root, path), content);
    }

    protected void InstallPos(string version)
    {
        Directory.CreateDirectory(InDir("App"));
        // Overwriting lets a test reinstall over an existing copy.
        File.Copy(Path.Combine(Bin, "POS.exe"), InDir("App/POS.exe"), true);
        Install("version.txt", version);
    }

    /// <summary>Publishes a release of App/POS.exe and the given files, deleting the given paths.</summary>
    protected void Publish(string version, Dictionary<string, string> files, params string[] delete)
    {
        // Each release is assembled in its own scratch folder per app and version, then handed to
        // the publish script.
        string from = Path.Combine(SiteFixture.Scratch, "release", App, version);
        Directory.CreateDirectory(Path.Combine(from, "App"));
        File.Copy(Path.Combine(Bin, "POS.exe"), Path.Combine(from, "App/POS.exe"), true);
        foreach (var file in files) Write(from, file.Key, file.Value);
        var args = new List<string> { Site.Publisher, "--root", SiteFixture.Root, "--app", App, "--version", version, "--from", from };
        if (delete.Length > 0) args.AddRange(new[] { "--delete" }.Concat(delete));
        using var process = SiteFixture.Run(args.ToArray());
        process.WaitForExit();
        // A nonzero exit from the publish script fails the test at once.
        Assert.Equal(0, process.ExitCode);
    }

    protected void SiteVersion(string app, string content) => Write(SiteFixture.Root, app + "/version.txt", content);

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes, the form the manifest lines use.
    /// </summary>
    protected static string Hash(string content) =>
        BitConverter.ToString(SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(content))).Replace("-", "").ToLowerInvariant();

    /// <summary>Waits for the POS stand-in to log a start at the given version.</summary>
    protected bool PosStarted(string version)
    {
        string log = InDir("App/pos.log");
        // Up to 300 checks 100 ms apart, about 30 seconds. The sleep sits in the loop's step, so
        // the first check is immediate.
        for (int i = 0; i < 300; i++, Thread.Sleep(100))
            if (File.Exists(log) && File.ReadAllText(log).Contains("version=" + version)) return true;
        return false;
    }

    /// <summary>
    /// Single throws unless exactly one backup folder matches the prefix.
    /// </summary>
    protected string BackupStatus(string prefix = "") =>
        File.ReadAllText(Directory.GetDirectories(InDir("backup"), prefix + "*").Single() + "/.backup-status");

    /// <summary>
    /// Runs LauncherForm as Program does, until Application.Exit. Each AppName prompt gets the
    /// next answer, typed and confirmed; each other dialog is closed. Returns the prompts and
    /// other dialogs seen.
    /// </summary>
    protected (int Prompts, int Dialogs) RunLauncher(params string[] answers)
    {
        // The counters and handled set are touched only on the UI thread until exited is set.
        int prompts = 0, dialogs = 0;
        var handled = new HashSet<Form>();
        using var exited = new ManualResetEventSlim();
        UiThread.Add(() =>
        {
            using var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    // handled makes each dialog count once, even if it is still open on a later
                    // tick.
                    if (form is LauncherForm || !form.Visible || !handled.Add(form)) continue;
                    // A dialog with a text box is taken as the app name prompt. It gets the next
                    // answer and its accept button is clicked. Any other dialog is counted and
                    // closed.
                    var box = form.Controls.OfType<TextBox>().FirstOrDefault();
                    if (box == null) { dialogs++; form.Close(); continue; }
                    box.Text = answers[prompts++];
                    ((Button)form.AcceptButton).PerformClick();
                }
            };
            timer.Start();
            // Blocks this UI thread until the launcher calls Application.Exit, and only then
            // signals the test.
            Application.Run(new LauncherForm());
            exited.Set();
        });
        // A launcher that never exits fails the test after 90 seconds instead of hanging the run.
        Assert.True(exited.Wait(TimeSpan.FromSeconds(90)), "the launcher did not exit");
        return (prompts, dialogs);
    }

    /// <summary>
    /// Mono's Windows Forms posts await continuations to the thread that made the first control,
    /// so every launcher run shares one STA thread.
    /// </summary>
    private static readonly BlockingCollection<Action> UiThread = StartUiThread();

    /// <summary>
    /// A single background consumer runs queued actions in order on an STA thread, which Windows
    /// Forms requires. Being a background thread, it does not keep the test process alive.
    /// </summary>
    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }
}
