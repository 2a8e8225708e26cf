/*
 * Runs once the form is shown. It loads launcher settings or asks for them, stops if the update
 * worker or the main application is already running from the install directory, and applies any
 * staged self-update of the update worker. It then reads the remote version file. If the remote
 * version is newer, it starts UpdateWorker.exe and exits. Otherwise it launches the local main
 * application, and if that phase fails it falls back to the executable recorded in launcher.state.
 * That state file is rewritten after each successful remote check and read for both the
 * already-running test and the offline fallback. Paths built from remote, staged or stored text
 * all pass through GetSafePath so they stay under a root directory.
 */
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Launcher
{
    public partial class LauncherForm : Form
    {
        /// <summary>
        /// Executable name used both as the process started for updates and as one of the few files
        /// the self-update may replace.
        /// </summary>
        private const string UpdaterExe = "UpdateWorker.exe";
        /// <summary>
        /// Folder under InstallDir holding staged self-updates, one subfolder per version name.
        /// </summary>
        private const string SelfUpdateRootName = ".selfupdate";
        /// <summary>
        /// Marker written inside each backup folder; its text (success, rollback or
        /// rollback_failed) decides which backups cleanup may delete.
        /// </summary>
        private const string BackupStatusFileName = ".backup-status";
        /// <summary>
        /// Number of newest "success" backups kept; CleanupSuccessfulBackups deletes every older
        /// one.
        /// </summary>
        private const int SuccessfulBackupRetentionCount = 5;

        private LauncherConfig _config;
        /// <summary>
        /// Every path property depends on this, so using them before EnsureLauncherConfigAsync sets
        /// _config throws. WriteLauncherLog catches that, so log lines written before configuration
        /// are silently dropped.
        /// </summary>
        private LauncherConfig Config => _config ?? throw new InvalidOperationException("Launcher 尚未完成 AppName 設定。");
        private string InstallDir => Config.InstallDir;
        /// <summary>
        /// A missing or unparseable local version is treated as 0.0.0.
        /// </summary>
        private string LocalVersionPath => Path.Combine(InstallDir, "version.txt");
        /// <summary>
        /// Stores the relative main-exe path taken from the last successful remote check.
        /// </summary>
        private string LocalLauncherStatePath => Path.Combine(InstallDir, "launcher.state");

        public LauncherForm()
        {
            InitializeComponent();
            // The check starts only after the form is visible, so its status label changes can be
            // seen while it runs.
            this.Shown += async (s, e) => await CheckUpdateAsync();
        }

        private async Task CheckUpdateAsync()
        {
            // False means the user cancelled the AppName prompt, and nothing after this line can
            // run without a configuration.
            if (!await EnsureLauncherConfigAsync())
            {
                Application.Exit();
                return;
            }
            // Both running checks exit instead of starting a second copy. The worker is checked
            // first because it may still be replacing files.
            if (IsUpdateWorkerRunning())
            {
                lblStatus.Text = "更新程序正在執行中....";
                WriteLauncherLog("偵測到 UpdateWorker 已在執行，略過重複啟動。");
                Application.Exit();
                return;
            }
            if (IsMainAppRunning())
            {
                lblStatus.Text = "POS 已在執行中....";
                WriteLauncherLog("偵測到 POS 已在執行，略過重複啟動。");
                Application.Exit();
                return;
            }

            try
            {
                lblStatus.Text = "更新元件檢查中....";
                // Runs on a thread-pool thread. A failure is only logged, so the current worker is
                // kept and the update check still goes ahead.
                await Task.Run(ApplyPendingUpdaterIfAny);
            }
            catch (Exception ex)
            {
                WriteLauncherLog("UpdateWorker 自我更新失敗，保留目前版本。", ex);
            }

            try
            {
                lblStatus.Text = "系統更新檢查中....";
                var remoteInfo = await GetRemoteVersionInfoAsync(Config);
                string mainAppExe = remoteInfo.MainAppExe;
                string remoteVersion = remoteInfo.Version;
                Version remoteParsed = remoteInfo.ParsedVersion;
                // Saved before the versions are compared, so launcher.state names the server's
                // executable even when the update is handed to the worker.
                SaveLauncherState(mainAppExe);

                // Example: local "1.2" and remote "1.2.1". Version treats the missing build of 1.2
                // as lower, so 1.2 < 1.2.1 and the update path is taken. Unparseable text such as
                // "abc" becomes 0.0.0, so any valid remote version above it triggers an update.
                string localVersion = File.Exists(LocalVersionPath) ? File.ReadAllText(LocalVersionPath).Trim() : "0.0.0";
                if (!Version.TryParse(localVersion, out var localParsed) || localParsed == null)
                {
                    localParsed = new Version(0, 0, 0);
                }

                // Only a strictly newer remote version hands off to the worker; an equal or older
                // one launches the local executable.
                if (remoteParsed > localParsed)
                {
                    string updaterPath = Path.Combine(InstallDir, UpdaterExe);
                    if (!File.Exists(updaterPath)) throw new FileNotFoundException("找不到 UpdateWorker.exe", updaterPath);

                    var startInfo = new ProcessStartInfo
                    {
                        FileName = updaterPath,
                        WorkingDirectory = InstallDir,
                    };
                    // The worker reads these arguments by position: version, install dir, base
                    // URL, then the relative main-exe path. ArgumentList quotes each one, so
                    // spaces in InstallDir are kept.
                    startInfo.ArgumentList.Add(remoteVersion);
                    startInfo.ArgumentList.Add(InstallDir);
                    startInfo.ArgumentList.Add(Config.BaseUrl);
                    startInfo.ArgumentList.Add(mainAppExe);

                    // The launcher does not wait for the worker; it exits right away.
                    Process.Start(startInfo);
                    Application.Exit();
                    return;
                }
                else
                {
                    LaunchMainApp(mainAppExe);
                }
            }
            catch (Exception ex)
            {
                // Any failure in this phase lands here and the stored fallback is tried, including
                // a network error, a bad version file, a missing UpdateWorker.exe or a missing
                // main executable.
                WriteLauncherLog("更新檢查失敗，改用本機版本啟動。", ex);
                lblStatus.Text = "更新服務暫時無法使用，啟動本機版本....";
                if (!TryLaunchAnyway())
                {
                    MessageBox.Show("檢查更新失敗: " + ex.Message + "\n且找不到可啟動的本機主程式。\n請確認 " + InstallDir + " 的安裝內容。");
                }
            }
            // Reached after a normal local launch or after the fallback, whether or not it
            // succeeded.
            Application.Exit();
        }

        /// <summary>
        /// Returns true once _config is set. A configuration that loads and is not null is used as
        /// is. A load exception shows a warning and, like a null result, falls into the prompt
        /// loop. Each name entered is checked by fetching its remote version file before anything
        /// is saved, so a name that fails is never stored. The loop repeats until a name passes or
        /// the user cancels.
        /// </summary>
        private async Task<bool> EnsureLauncherConfigAsync()
        {
            try
            {
                _config = LauncherConfig.Load();
                if (_config != null) return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Launcher 設定檔無效，請重新設定 AppName。\n\n" + ex.Message,
                                "Launcher 設定", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            while (true)
            {
                string? appName = PromptForAppName();
                // Null means the dialog was cancelled or closed, and the launcher then exits.
                if (appName == null) return false;

                try
                {
                    var candidate = LauncherConfig.Create(appName);
                    lblStatus.Text = $"正在驗證 {candidate.AppName}....";
                    var remoteInfo = await GetRemoteVersionInfoAsync(candidate);
                    // Saved only after the remote fetch succeeded. _config is assigned before
                    // SaveLauncherState because that call and the log resolve InstallDir through
                    // Config.
                    candidate.Save();
                    _config = candidate;
                    SaveLauncherState(remoteInfo.MainAppExe);

                    WriteLauncherLog($"Launcher 初始設定完成: AppName={candidate.AppName}, " +
                                     $"InstallDir={candidate.InstallDir}, MainAppExe={remoteInfo.MainAppExe}");
                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("AppName 驗證失敗，尚未保存設定。\n\n" + ex.Message,
                                    "Launcher 初始設定", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Builds a modal dialog in code. OK returns the trimmed text, which may be empty; Cancel,
        /// Escape or closing the window returns null.
        /// </summary>
        private string? PromptForAppName()
        {
            using var form = new Form
            {
                Text = "Launcher 初始設定",
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = true,
                ClientSize = new Size(430, 145)
            };

            var label = new Label
            {
                AutoSize = true,
                Location = new Point(20, 20),
                Text = "請輸入 AppName："
            };
            var textBox = new TextBox
            {
                Location = new Point(20, 48),
                Size = new Size(390, 23)
            };
            var okButton = new Button
            {
                Text = "確定",
                DialogResult = DialogResult.OK,
                Location = new Point(254, 92),
                Size = new Size(75, 30)
            };
            var cancelButton = new Button
            {
                Text = "取消",
                DialogResult = DialogResult.Cancel,
                Location = new Point(335, 92),
                Size = new Size(75, 30)
            };

            form.Controls.AddRange(new Control[] { label, textBox, okButton, cancelButton });
            // These map Enter and Escape to the two buttons, whose DialogResult values close the
            // dialog.
            form.AcceptButton = okButton;
            form.CancelButton = cancelButton;

            // Passing this form as owner lets CenterParent place the dialog over the launcher.
            return form.ShowDialog(this) == DialogResult.OK
                ? textBox.Text.Trim()
                : null;
        }

        /// <summary>
        /// Downloads the configured version file and uses only its first two non-empty lines. Line
        /// one is the main-exe path, checked against InstallDir\App. Line two is
        /// "Version|Desc|IsCritical" and needs at least three fields. Example: "App\Main.exe"
        /// followed by "2.1.0|fixes|true" yields ("App\Main.exe", "2.1.0", 2.1.0, true).
        /// </summary>
        private async Task<RemoteVersionInfo> GetRemoteVersionInfoAsync(LauncherConfig config)
        {
            // A new client is made per call with an 8-second timeout. A timeout surfaces as an
            // exception, which CheckUpdateAsync turns into the local fallback.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var response = await client.GetAsync(config.VersionUrl);
            // A 404 becomes a message naming the AppName, which the setup prompt shows. Other
            // non-success codes throw from EnsureSuccessStatusCode.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                throw new InvalidDataException($"更新站找不到 AppName「{config.AppName}」的 version.txt。");
            }
            response.EnsureSuccessStatusCode();

            string content = await response.Content.ReadAsStringAsync();
            // Empty lines anywhere are dropped, so the first non-empty line is taken as the
            // executable. A line holding only spaces is kept and then fails validation.
            string[] lines = content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length < 2) throw new InvalidDataException("伺服器 version.txt 格式錯誤。");

            // 第一行是主程式 exe 的相對路徑，例如 App\POS.exe 或 App/POS.exe
            string mainAppExe = lines[0].Trim();
            ValidateRemoteMainAppExe(config, mainAppExe);

            // 第二行是最新版本資訊
            // Version|Desc|IsCritical
            var latestVersionLine = lines[1].Split('|');
            if (latestVersionLine.Length < 3) throw new InvalidDataException("伺服器最新版本資料格式錯誤。");

            string remoteVersion = latestVersionLine[0].Trim();
            if (!Version.TryParse(remoteVersion, out var parsedVersion) || parsedVersion == null)
            {
                throw new InvalidDataException($"伺服器版本號格式錯誤: {remoteVersion}");
            }
            // bool.TryParse accepts only true or false, in any case; values such as "1" or "yes"
            // throw.
            if (!bool.TryParse(latestVersionLine[2].Trim(), out bool isCritical))
            {
                throw new InvalidDataException($"伺服器強制更新欄位格式錯誤: {latestVersionLine[2]}");
            }

            return new RemoteVersionInfo(mainAppExe, remoteVersion, parsedVersion, isCritical);
        }

        /// <summary>
        /// Accepts only a relative path that names an .exe inside InstallDir\App after full
        /// resolution. Any failure throws InvalidDataException.
        /// </summary>
        private void ValidateRemoteMainAppExe(LauncherConfig config, string mainAppExe)
        {
            if (string.IsNullOrWhiteSpace(mainAppExe))
                throw new InvalidDataException("version.txt 未指定主程式。");

            if (Path.IsPathRooted(mainAppExe))
                throw new InvalidDataException("version.txt 主程式不可使用絕對路徑。");

            // Normalised only for the prefix and suffix test. The original string is resolved
            // below, so "App/../x.exe" passes here but resolves to InstallDir\x.exe and is
            // rejected by the App-root check.
            string normalized = mainAppExe.Replace('\\', '/').TrimStart('/');
            if (!normalized.StartsWith("App/", StringComparison.OrdinalIgnoreCase) ||
                !normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("version.txt 第一行必須是 App 資料夾內的 .exe，例如 App\\MainApp.exe。");
            }

            string exePath = GetSafePath(config.InstallDir, mainAppExe);
            // The trailing separator stops a sibling folder from matching. Example:
            // "App/../AppX/y.exe" resolves to InstallDir\AppX\y.exe, which starts with
            // InstallDir\App but not with InstallDir\App\.
            string appRoot = Path.GetFullPath(Path.Combine(config.InstallDir, "App"))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!exePath.StartsWith(appRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("version.txt 指定的主程式不在 InstallDir\\App 資料夾內。");
            }
        }

        // launcher.state 中記錄的是「本機目前有效且已驗證過的主程式」。
        // 即使 UpdateWorker 失敗回滾，也仍應從舊主程式啟動；但若單純離線且 POS 尚未關閉，
        // Launcher 不應因遠端檢查失敗而再拉起一個重複的 POS。
        private bool IsMainAppRunning()
        {
            // With no valid stored path there is no known executable to look for, so it reports
            // not running.
            string? mainAppExe = ReadLauncherState();
            if (string.IsNullOrWhiteSpace(mainAppExe)) return false;

            string processName = Path.GetFileNameWithoutExtension(mainAppExe);
            if (string.IsNullOrWhiteSpace(processName)) return false;

            // 用 ProcessName + MainModule.FileName 兩層判斷，避免同名非 POS 程式造成誤判。
            string fullPath = GetSafePath(InstallDir, mainAppExe);
            // Also accepts the same file name directly under InstallDir, so a copy started from
            // the root is detected too.
            string legacyPath = GetSafePath(InstallDir, Path.GetFileName(mainAppExe));
            return IsProcessRunningAtPath(processName, fullPath, legacyPath);
        }

        // UpdateWorker 本身亦可能正在自我更新；此檢查避免 Launcher 在 UpdateWorker 釋放
        // 檔案前，又重複啟動另一個 UpdateWorker。
        private bool IsUpdateWorkerRunning()
        {
            // Process names carry no extension, so "UpdateWorker" is searched for.
            string processName = Path.GetFileNameWithoutExtension(UpdaterExe);
            if (string.IsNullOrWhiteSpace(processName)) return false;
            string fullPath = GetSafePath(InstallDir, UpdaterExe);
            return IsProcessRunningAtPath(processName, fullPath);
        }

        /// <summary>
        /// Finds processes by name and reports true only when one's main module file matches an
        /// allowed path. Both sides go through GetFullPath and are compared without regard to case.
        /// A process whose module cannot be read is skipped by the catch, so it counts as not
        /// running.
        /// </summary>
        private bool IsProcessRunningAtPath(string processName, params string[] allowedPaths)
        {
            var allowedFullPaths = new HashSet<string>(
                allowedPaths.Select(path => Path.GetFullPath(path)),
                StringComparer.OrdinalIgnoreCase);

            foreach (var process in Process.GetProcessesByName(processName))
            {
                // Each Process object from the search is disposed after it is checked.
                using (process)
                {
                    try
                    {
                        string? actualPath = process.MainModule?.FileName;
                        if (string.IsNullOrWhiteSpace(actualPath)) continue;
                        if (allowedFullPaths.Contains(Path.GetFullPath(actualPath)))
                        {
                            return true;
                        }
                    }
                    catch
                    {
                        // 權限不足或程序已結束時，保守地不把它視為同一個可控制程序。
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 啟動時先在 Launcher 內完成 UpdateWorker 自我更新。
        /// UpdateWorker 只負責處理「成功後」暫存更新包的善後，不直接覆蓋自己造成被鎖檔風險。
        /// 每個 pending 版本會獨立處理；若有多個殘留版本，只套用最高版，其餘版本目錄會清理，
        /// 避免 Launcher 重複啟動時把較舊 pending 更新再次套用。
        /// </summary>
        private void ApplyPendingUpdaterIfAny()
        {
            // Nothing is staged unless this folder exists.
            string pendingRoot = Path.Combine(InstallDir, SelfUpdateRootName);
            if (!Directory.Exists(pendingRoot)) return;

            var candidates = new List<(string Path, Version Version)>();
            foreach (string dir in Directory.GetDirectories(pendingRoot))
            {
                string versionName = Path.GetFileName(dir);
                // Only subfolders named as a version and holding both ready.flag and manifest.txt
                // become candidates. Others stay untouched and are not deleted below.
                if (!Version.TryParse(versionName, out var version) || version == null) continue;
                if (!File.Exists(Path.Combine(dir, "ready.flag")) ||
                    !File.Exists(Path.Combine(dir, "manifest.txt")))
                {
                    continue;
                }
                candidates.Add((dir, version));
            }

            if (candidates.Count == 0) return;
            // Versions compare numerically. Example: with 1.0.2 and 1.0.10 staged, 1.0.10 is
            // chosen, although it sorts first as text.
            var selected = candidates.OrderByDescending(item => item.Version).First();
            // If applying throws, the exception leaves before the cleanup below, so every
            // candidate folder stays for the next start and CheckUpdateAsync logs the failure.
            ApplyPendingUpdater(selected.Path);

            // The applied folder is deleted too, so the same staged update is not applied again on
            // the next start.
            foreach (var candidate in candidates)
            {
                try
                {
                    if (Directory.Exists(candidate.Path)) Directory.Delete(candidate.Path, true);
                }
                catch
                {
                    // 清理舊 pending 版本失敗不影響已完成的更新啟動
                }
            }
            try
            {
                // The root is removed only when nothing at all is left in it, including
                // non-candidate folders.
                if (Directory.Exists(pendingRoot) && Directory.GetFileSystemEntries(pendingRoot).Length == 0)
                {
                    Directory.Delete(pendingRoot);
                }
            }
            catch
            {
                // 空目錄刪除失敗不影響後續檢查
            }
        }

        /// <summary>
        /// Verifies every payload file against the manifest before touching the install: allowed
        /// name, existence, size and SHA-256. It then backs up existing targets into a timestamped
        /// folder, copies the payload over, and checks the installed files again. Any failure after
        /// backups start rolls back the recorded files, marks the backup status and rethrows.
        /// </summary>
        private void ApplyPendingUpdater(string stageDir)
        {
            string manifestPath = Path.Combine(stageDir, "manifest.txt");
            string payloadDir = Path.Combine(stageDir, "payload");
            var entries = ReadPendingManifest(manifestPath);
            // A manifest with no file entries is rejected, for example one with only a header and
            // a [DELETE] section.
            if (entries.Count == 0) throw new InvalidDataException("Updater pending manifest 沒有任何檔案。");

            foreach (var entry in entries)
            {
                if (!IsAllowedUpdaterComponent(entry.Path))
                    throw new InvalidDataException("不允許的 Updater 自我更新檔案: " + entry.Path);

                string source = GetSafePath(payloadDir, entry.Path);
                if (!File.Exists(source)) throw new FileNotFoundException("找不到 pending 更新檔案: " + entry.Path, source);

                var info = new FileInfo(source);
                if (info.Length != entry.Size) throw new InvalidDataException("pending 檔案大小不一致: " + entry.Path);
                // Both sides are lowercase hex, because ReadPendingManifest lowercases the
                // manifest hash and GetFileHash returns lowercase, so plain string inequality is
                // enough.
                if (GetFileHash(source) != entry.Hash) throw new InvalidDataException("pending SHA256 不一致: " + entry.Path);
            }

            string backupRoot = Path.Combine(InstallDir, "backup");
            Directory.CreateDirectory(backupRoot);
            // The millisecond timestamp keeps runs within the same second from sharing a folder.
            string backupDir = Path.Combine(backupRoot, "selfupdate_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
            Directory.CreateDirectory(backupDir);

            // Filled before any file is overwritten, so rollback knows which targets existed
            // originally.
            var backupRecords = new List<SelfUpdateBackupRecord>();

            try
            {
                foreach (var entry in entries)
                {
                    string target = GetSafePath(InstallDir, entry.Path);
                    string backup = GetSafePath(backupDir, entry.Path);
                    bool hadOriginal = File.Exists(target);

                    if (hadOriginal)
                    {
                        EnsureDirectory(backup);
                        File.Copy(target, backup, true);
                    }

                    // A record is added even when no original exists, so rollback can delete files
                    // this update created.
                    backupRecords.Add(new SelfUpdateBackupRecord(entry.Path, target, backup, hadOriginal));
                }

                // Copying starts only after every backup succeeded. A failure part-way leaves some
                // targets overwritten, and rollback restores them.
                foreach (var entry in entries)
                {
                    string source = GetSafePath(payloadDir, entry.Path);
                    string target = GetSafePath(InstallDir, entry.Path);
                    EnsureDirectory(target);
                    File.Copy(source, target, true);
                }

                // Checks again after copying, to catch a copy that is incomplete or differs from
                // the manifest.
                foreach (var entry in entries)
                {
                    string target = GetSafePath(InstallDir, entry.Path);
                    if (!File.Exists(target)) throw new Exception("Updater 自我更新後遺失檔案: " + entry.Path);
                    var info = new FileInfo(target);
                    if (info.Length != entry.Size || GetFileHash(target) != entry.Hash)
                    {
                        throw new Exception("Updater 自我更新後驗證失敗: " + entry.Path);
                    }
                }

                MarkBackupStatusSafe(backupDir, "success");
                // Cleanup runs after the success mark, so this backup counts among the kept ones.
                CleanupSuccessfulBackups();
            }
            catch
            {
                try
                {
                    // If rollback works, the status becomes "rollback" and the original error is
                    // rethrown. If rollback itself throws, the status becomes "rollback_failed"
                    // and the rollback error is the one rethrown.
                    RollbackSelfUpdate(backupRecords);
                    MarkBackupStatusSafe(backupDir, "rollback");
                }
                catch
                {
                    MarkBackupStatusSafe(backupDir, "rollback_failed");
                    throw;
                }
                throw;
            }
        }

        /// <summary>
        /// The first non-blank line is a header and is never parsed. "[FILES]" lines are skipped,
        /// and every line after "[DELETE]" is ignored. Each other line must be "path|sha256|size";
        /// for example "UpdateWorker.dll|&lt;64 hex&gt;|12345" gives an entry with a lowercased
        /// hash and size 12345. The line number in errors counts non-blank trimmed lines, not
        /// physical lines.
        /// </summary>
        private List<PendingFileEntry> ReadPendingManifest(string manifestPath)
        {
            var rawLines = File.ReadAllLines(manifestPath)
                .Select(line => line.Trim())
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .ToArray();
            // A header with no entry line throws here rather than returning an empty list.
            if (rawLines.Length < 2) throw new InvalidDataException("UpdateWorker pending manifest 格式錯誤。");

            var entries = new List<PendingFileEntry>();
            bool reachedDeleteSection = false;
            for (int i = 1; i < rawLines.Length; i++)
            {
                string line = rawLines[i];
                if (line.Equals("[FILES]", StringComparison.OrdinalIgnoreCase)) continue;
                if (line.Equals("[DELETE]", StringComparison.OrdinalIgnoreCase))
                {
                    reachedDeleteSection = true;
                    continue;
                }
                if (reachedDeleteSection) continue;

                string[] parts = line.Split('|');
                if (parts.Length != 3)
                    throw new InvalidDataException($"UpdateWorker pending manifest 第 {i + 1} 行格式錯誤。");

                string path = parts[0].Trim();
                string hash = parts[1].Trim().ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(path))
                    throw new InvalidDataException("UpdateWorker pending manifest 包含空白路徑。");
                // Exactly 64 hex digits, the length of a SHA-256 digest; mixed case was already
                // lowered above.
                if (hash.Length != 64 || !hash.All(Uri.IsHexDigit))
                    throw new InvalidDataException("UpdateWorker pending manifest SHA256 格式錯誤: " + path);
                // A size of zero is allowed; only a negative or non-numeric size is rejected.
                if (!long.TryParse(parts[2].Trim(), out long size) || size < 0)
                    throw new InvalidDataException("UpdateWorker pending manifest Size 格式錯誤: " + path);

                entries.Add(new PendingFileEntry(path, hash, size));
            }

            return entries;
        }

        /// <summary>
        /// Allows only four fixed file names at the install root. A path with either slash is
        /// rejected, so no subfolder can be targeted. Example: "bin/UpdateWorker.dll" gives false,
        /// while "updateworker.EXE" gives true because the comparison ignores case.
        /// </summary>
        private bool IsAllowedUpdaterComponent(string relativePath)
        {
            string normalized = relativePath.Replace('\\', '/').Trim();
            if (normalized.Contains('/')) return false;
            string fileName = Path.GetFileName(normalized);
            return fileName.Equals(UpdaterExe, StringComparison.OrdinalIgnoreCase) ||
                   fileName.Equals("UpdateWorker.dll", StringComparison.OrdinalIgnoreCase) ||
                   fileName.Equals("UpdateWorker.deps.json", StringComparison.OrdinalIgnoreCase) ||
                   fileName.Equals("UpdateWorker.runtimeconfig.json", StringComparison.OrdinalIgnoreCase);
        }

        private void MarkBackupStatusSafe(string backupDir, string status)
        {
            // A missing backup folder is skipped, so writing a status never creates one.
            if (string.IsNullOrWhiteSpace(backupDir) || !Directory.Exists(backupDir)) return;
            try
            {
                File.WriteAllText(Path.Combine(backupDir, BackupStatusFileName), status.Trim().ToLowerInvariant());
            }
            catch
            {
                // 狀態標記失敗不應影響啟動流程；保留備份優先
            }
        }

        /// <summary>
        /// Looks at every subfolder of backup whose status file reads "success" and orders them by
        /// the folder's last write time, newest first. Everything after the first five is deleted;
        /// for example, seven successful backups lose the two oldest. Folders marked rollback,
        /// rollback_failed or with no status are never deleted here.
        /// </summary>
        private void CleanupSuccessfulBackups()
        {
            try
            {
                string backupRoot = Path.Combine(InstallDir, "backup");
                if (!Directory.Exists(backupRoot)) return;

                var successfulBackups = Directory.GetDirectories(backupRoot)
                    .Select(path => new DirectoryInfo(path))
                    .Where(info =>
                    {
                        string statusPath = Path.Combine(info.FullName, BackupStatusFileName);
                        if (!File.Exists(statusPath)) return false;
                        try
                        {
                            return File.ReadAllText(statusPath).Trim()
                                .Equals("success", StringComparison.OrdinalIgnoreCase);
                        }
                        catch
                        {
                            return false;
                        }
                    })
                    .OrderByDescending(info => info.LastWriteTimeUtc)
                    .ToList();

                foreach (var oldBackup in successfulBackups.Skip(SuccessfulBackupRetentionCount))
                {
                    try
                    {
                        oldBackup.Delete(true);
                    }
                    catch
                    {
                        // 單一舊備份清理失敗不影響本次更新結果
                    }
                }
            }
            catch
            {
                // 清理備份失敗不影響使用者操作
            }
        }

        /// <summary>
        /// Walks the records in reverse. A target that had an original gets its backup copied back;
        /// a target that did not is deleted.
        /// </summary>
        private void RollbackSelfUpdate(IEnumerable<SelfUpdateBackupRecord> records)
        {
            var rollbackItems = records.ToList();
            for (int i = rollbackItems.Count - 1; i >= 0; i--)
            {
                var item = rollbackItems[i];
                if (item.HadOriginal)
                {
                    // A missing backup throws at once and stops the remaining restores, which
                    // makes the caller mark rollback_failed.
                    if (!File.Exists(item.BackupPath))
                        throw new FileNotFoundException("Updater 自我更新 Rollback 找不到備份: " + item.RelativePath, item.BackupPath);
                    EnsureDirectory(item.TargetPath);
                    File.Copy(item.BackupPath, item.TargetPath, true);
                }
                else if (File.Exists(item.TargetPath))
                {
                    File.Delete(item.TargetPath);
                }
            }
        }

        /// <summary>
        /// Resolves relativePath under rootPath and returns the full path, throwing unless the
        /// result lies strictly inside the root. Example with root C:\Inst: "App\a.exe" gives
        /// C:\Inst\App\a.exe, while "App\..\..\x.exe" resolves to C:\x.exe and is rejected.
        /// </summary>
        private string GetSafePath(string rootPath, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
                throw new InvalidDataException("檔案路徑不可為空白。");

            if (Path.IsPathRooted(relativePath))
                throw new InvalidDataException("不允許絕對路徑: " + relativePath);

            string root = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string combined = Path.GetFullPath(Path.Combine(root, relativePath));
            // Appending the separator stops C:\InstOther from matching C:\Inst. It also makes "."
            // fail, since the root itself has no trailing separator.
            if (!combined.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("路徑超出允許目錄: " + relativePath);
            return combined;
        }

        private string GetFileHash(string filePath)
        {
            using var stream = File.OpenRead(filePath);
            // Gives 64 lowercase hex characters, the same form the manifest parser produces.
            return BitConverter.ToString(SHA256.HashData(stream)).Replace("-", "").ToLowerInvariant();
        }

        private void EnsureDirectory(string filePath)
        {
            string? dir = Path.GetDirectoryName(filePath);
            // A bare file name has no directory part, so nothing is created for it.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Starts the executable with its own folder as working directory. A missing file throws
        /// into the CheckUpdateAsync catch, which then tries the stored fallback.
        /// </summary>
        private void LaunchMainApp(string mainAppExe)
        {
            string fullPath = GetSafePath(InstallDir, mainAppExe);
            if (!File.Exists(fullPath))
            {
                throw new FileNotFoundException("找不到主程式: " + mainAppExe, fullPath);
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = fullPath,
                WorkingDirectory = Path.GetDirectoryName(fullPath)
            };
            Process.Start(startInfo);
        }

        /// <summary>
        /// 遠端更新站不可用時的最後備援。優先使用 launcher.state 記錄的路徑，再退回 InstallDir 根目錄下的同名 .exe。
        /// 這樣可以容許季度版號並存，不再寫死 POS.exe，也避免誤啟動 POS_old_*.exe 或其他並存檔。
        /// </summary>
        private bool TryLaunchAnyway()
        {
            // Example: a stored "App\Main.exe" tries InstallDir\App\Main.exe, then
            // InstallDir\Main.exe. With no stored path the list stays empty and false is returned.
            var candidates = new List<string>();
            string? statePath = ReadLauncherState();
            if (!string.IsNullOrWhiteSpace(statePath)) candidates.Add(statePath);
            if (!string.IsNullOrWhiteSpace(statePath))
            {
                string legacyName = Path.GetFileName(statePath);
                if (!string.IsNullOrWhiteSpace(legacyName)) candidates.Add(legacyName);
            }

            // Distinct removes the second candidate when the stored path is already a bare file
            // name.
            foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    string fullPath = GetSafePath(InstallDir, candidate);
                    if (!File.Exists(fullPath)) continue;

                    var startInfo = new ProcessStartInfo
                    {
                        FileName = fullPath,
                        WorkingDirectory = Path.GetDirectoryName(fullPath)
                    };
                    Process.Start(startInfo);
                    WriteLauncherLog("離線/故障模式啟動本機主程式: " + candidate);
                    return true;
                }
                catch (Exception ex)
                {
                    // A candidate that fails to start is logged and the next one is tried.
                    WriteLauncherLog("本機主程式候選啟動失敗: " + candidate, ex);
                }
            }
            return false;
        }

        /// <summary>
        /// Writes to a temporary file and then moves it over the target with overwrite, so the
        /// state file is replaced whole rather than edited in place. A failure is only logged, and
        /// the previous state stays.
        /// </summary>
        private void SaveLauncherState(string mainAppExe)
        {
            try
            {
                // 先檢查再寫檔，避免寫入不安全路徑
                GetSafePath(InstallDir, mainAppExe);
                string tempPath = LocalLauncherStatePath + ".tmp";
                File.WriteAllText(tempPath, mainAppExe.Trim());
                File.Move(tempPath, LocalLauncherStatePath, true);
            }
            catch (Exception ex)
            {
                WriteLauncherLog("寫入 launcher.state 失敗。", ex);
            }
        }

        /// <summary>
        /// Returns the stored path only if it resolves inside InstallDir. Otherwise it returns
        /// null, which IsMainAppRunning and TryLaunchAnyway both treat as no known executable.
        /// </summary>
        private string? ReadLauncherState()
        {
            try
            {
                if (!File.Exists(LocalLauncherStatePath)) return null;
                string content = File.ReadAllText(LocalLauncherStatePath).Trim();
                if (string.IsNullOrWhiteSpace(content)) return null;
                GetSafePath(InstallDir, content);
                return content;
            }
            catch (Exception ex)
            {
                WriteLauncherLog("讀取 launcher.state 失敗。", ex);
                return null;
            }
        }

        private void WriteLauncherLog(string message, Exception? ex = null)
        {
            try
            {
                string logPath = Path.Combine(InstallDir, "launcher.log");
                string detail = ex == null ? message : message + " " + ex.GetType().Name + ": " + ex.Message;
                // Appends one line stamped with local time; an exception adds only its type name
                // and message.
                File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {detail}{Environment.NewLine}");
            }
            catch
            {
                // log 失敗不影響啟動
            }
        }

        /// <summary>
        /// Parsed content of the remote version file: relative exe path, version text, its parsed
        /// form and the critical flag.
        /// </summary>
        private sealed record RemoteVersionInfo(string MainAppExe, string Version, Version ParsedVersion, bool IsCritical);

        /// <summary>
        /// One manifest file entry: relative path, lowercase SHA-256 hex and size in bytes.
        /// </summary>
        private sealed record PendingFileEntry(string Path, string Hash, long Size);

        /// <summary>
        /// Rollback data for one file. HadOriginal false means rollback deletes the target instead
        /// of restoring it.
        /// </summary>
        private sealed record SelfUpdateBackupRecord(string RelativePath, string TargetPath, string BackupPath, bool HadOriginal);
    }
}
