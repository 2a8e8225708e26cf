/*
 * Brings an install directory up to a target version. It downloads that version's manifest over
 * HTTPS and compares each listed file with the installed copy by size and SHA-256. Changed files
 * are downloaded into an "update" staging folder and hash-checked before anything installed is
 * touched. Existing files are copied into a timestamped backup folder, and only then are files
 * overwritten or deleted. UpdateWorker's own root-level files are never applied in place; they go
 * to a ".selfupdate/<version>" payload with its own manifest and a ready flag. A final hash pass
 * then runs, version.txt is written and the main app is relaunched; a failure before that restores
 * the backups in reverse order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UpdateSystem.Core;
using System.Diagnostics;

namespace Update.Updater
{
    /// <summary>
    /// POS 更新管理器
    /// </summary>
    public class UpdateManager
    {
        /// <summary>
        /// Folder under the install root that holds UpdateWorker files per target version, instead
        /// of copying them over the installed ones; the completion message says they take effect on
        /// the next start.
        /// </summary>
        private const string SelfUpdateRootName = ".selfupdate";
        /// <summary>
        /// Written inside a backup folder with its outcome: "success", "rollback",
        /// "rollback_failed" or "failed_preapply". CleanupSuccessfulBackups reads it.
        /// </summary>
        private const string BackupStatusFileName = ".backup-status";
        /// <summary>
        /// Only folders marked "success" count toward this limit; folders with any other status are
        /// never pruned by CleanupSuccessfulBackups.
        /// </summary>
        private const int SuccessfulBackupRetentionCount = 5;
        /// <summary>
        /// How long EnsureMainAppClosedAsync keeps polling, every 500 ms, after asking the main app
        /// to close, before it cancels the update.
        /// </summary>
        private static readonly TimeSpan MainAppCloseTimeout = TimeSpan.FromSeconds(30);

        private readonly string _targetVersion;
        private readonly string _mainAppExe;
        /// <summary>
        /// Absolute install path that always ends with a directory separator, so later checks can
        /// compare prefixes directly.
        /// </summary>
        private readonly string _baseDir;
        private readonly string _baseUrl;

        public UpdateManager(string targetVersion, string installDir, string baseUrl, string mainAppExe)
        {
            if (string.IsNullOrWhiteSpace(targetVersion)) throw new ArgumentException("targetVersion 不可為空白。", nameof(targetVersion));
            if (string.IsNullOrWhiteSpace(installDir)) throw new ArgumentException("installDir 不可為空白。", nameof(installDir));
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? baseUri) || baseUri.Scheme != Uri.UriSchemeHttps)
            {
                throw new ArgumentException("baseUrl 必須是有效的 HTTPS 網址。", nameof(baseUrl));
            }
            if (string.IsNullOrWhiteSpace(mainAppExe)) throw new ArgumentException("mainAppExe 不可為空白。", nameof(mainAppExe));

            _targetVersion = targetVersion.Trim();
            _baseDir = EnsureTrailingSeparator(Path.GetFullPath(installDir));
            _baseUrl = baseUrl.TrimEnd('/') + "/";
            _mainAppExe = mainAppExe.Trim();
            // Called only for its check: a rooted mainAppExe, or one that resolves outside the
            // install directory, throws now rather than at launch.
            GetSafePath(_baseDir, _mainAppExe);
        }

        /// <summary>
        /// onProgress receives a message and a percentage that rises through 5, 10–60, 62, 64, 65,
        /// 72, 82, 90 and 100 (95 on rollback). Every failure is rethrown to the caller after
        /// rollback or cleanup.
        /// </summary>
        public async Task StartUpdateAsync(Action<string, int> onProgress)
        {
            using var client = new HttpClient();
            string updateDir = Path.Combine(_baseDir, "update");
            // Leftovers from an earlier run are wiped, so the folder holds only this run's
            // downloads.
            ResetDirectory(updateDir);

            var updateRecords = new List<BackupRecord>();
            var deleteRecords = new List<BackupRecord>();
            // Set only after every backup copy exists. While false, no installed file has changed,
            // so the catch block skips rollback. committed turns true once version.txt is written,
            // and later failures are not rolled back.
            bool applyStarted = false;
            bool committed = false;
            string? selfUpdateStageDir = null;
            string? backupDir = null;

            try
            {
                // 1. 取得 Manifest
                onProgress("正在比對版本差異...", 5);
                string manifestContent = await client.GetStringAsync($"{_baseUrl}{_targetVersion}/manifest.txt");
                var manifest = Manifest.FromTxt(manifestContent);
                manifest.Validate(_targetVersion);
                // Every path is rejected here if unsafe, before anything is downloaded, backed up
                // or deleted.
                ValidateManifestPaths(manifest);

                // A file is selected when it is missing locally, has a different size, or has a
                // different hash.
                var filesToDownload = manifest.Files.Where(NeedUpdate).ToList();
                // Duplicate delete entries are dropped case-insensitively. Files that are already
                // absent are dropped too, so they get no backup or rollback record.
                var deleteTargets = manifest.DeleteFiles
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(path => new { RelativePath = path, FullPath = GetSafePath(_baseDir, path) })
                    .Where(item => File.Exists(item.FullPath))
                    .ToList();

                // Nothing to change: only version.txt is rewritten and the app relaunched. No
                // backup is made and the main app is not asked to close.
                if (filesToDownload.Count == 0 && deleteTargets.Count == 0)
                {
                    await WriteLocalVersionAsync();
                    if (Directory.Exists(updateDir)) Directory.Delete(updateDir, true);
                    onProgress("所有檔案已是最新，版本資訊已同步。", 100);
                    FinalizeUpdate();
                    return;
                }

                // 2. 下載主程式所有檔案到 update 暫存目錄（不影響正式目錄）
                for (int i = 0; i < filesToDownload.Count; i++)
                {
                    var file = filesToDownload[i];
                    onProgress(
                        $"下載中 ({i + 1}/{filesToDownload.Count}): {file.Path}",
                        10 + i * 50 / Math.Max(filesToDownload.Count, 1));

                    string tempFilePath = GetSafePath(updateDir, file.Path);
                    EnsureDirectory(tempFilePath);

                    // Each file is fetched with a ".deploy" suffix and forward slashes. For
                    // example, "bin\a.dll" becomes ".../2.1.0/bin/a.dll.deploy".
                    string remotePath = file.Path.Replace('\\', '/');
                    byte[] data = await client.GetByteArrayAsync($"{_baseUrl}{_targetVersion}/{remotePath}.deploy");
                    // The hash is computed on the bytes in memory, so a corrupt download is never
                    // written to disk.
                    if (CalculateHash(data) != NormalizeHash(file.Hash))
                        throw new Exception($"檔案 {file.Path} 下載驗證失敗！");

                    await File.WriteAllBytesAsync(tempFilePath, data);
                }

                // UpdateWorker files were downloaded with the rest, but they are staged instead of
                // being copied into the install directory.
                var selfUpdaterFiles = filesToDownload.Where(IsSelfUpdaterFile).ToList();
                if (selfUpdaterFiles.Count > 0)
                {
                    onProgress("正在準備更新器自我更新...", 62);
                    // The stage path is kept so final verification checks the staged copy and
                    // failure handling can delete it.
                    selfUpdateStageDir = StageSelfUpdaterFiles(selfUpdaterFiles, updateDir);
                }

                var regularFiles = filesToDownload.Where(file => !IsSelfUpdaterFile(file)).ToList();

                // 3. 先完成備份，再套用更新。
                if (regularFiles.Count > 0 || deleteTargets.Count > 0)
                {
                    // The main app is closed only when installed files will change; if only
                    // UpdateWorker files changed, it keeps running. A timeout throws here, before
                    // applyStarted, so nothing is rolled back.
                    await EnsureMainAppClosedAsync(onProgress);

                    onProgress("正在建立更新前備份...", 65);
                    // Assigned before any copy, so a failure during backup still lets the catch
                    // block mark this folder "failed_preapply".
                    backupDir = CreateBackupDirectory();

                    foreach (var file in regularFiles)
                    {
                        string localPath = GetSafePath(_baseDir, file.Path);
                        string backupPath = GetSafePath(backupDir, file.Path);
                        // A file that is new to the install has no original. Its record tells
                        // Rollback to delete the file rather than restore it.
                        bool hadOriginal = File.Exists(localPath);

                        if (hadOriginal)
                        {
                            EnsureDirectory(backupPath);
                            File.Copy(localPath, backupPath, true);
                        }

                        // Each record exists before any installed file is overwritten, so a
                        // failure partway through applying can still undo every earlier copy.
                        updateRecords.Add(new BackupRecord(file.Path, localPath, backupPath, hadOriginal));
                    }

                    foreach (var target in deleteTargets)
                    {
                        string backupPath = GetSafePath(backupDir, target.RelativePath);
                        EnsureDirectory(backupPath);
                        // Delete targets were filtered to existing files, so each one is backed up
                        // and recorded as having an original.
                        File.Copy(target.FullPath, backupPath, true);
                        deleteRecords.Add(new BackupRecord(target.RelativePath, target.FullPath, backupPath, true));
                    }

                    // From here on, installed files change; any exception before committed is set
                    // triggers rollback.
                    applyStarted = true;

                    if (updateRecords.Count > 0)
                    {
                        onProgress("正在套用更新...", 72);
                        foreach (var record in updateRecords)
                        {
                            string updatePath = GetSafePath(updateDir, record.RelativePath);
                            EnsureDirectory(record.LocalPath);
                            // The source is the staged download, which already matched its
                            // manifest hash.
                            File.Copy(updatePath, record.LocalPath, true);
                        }
                    }

                    if (deleteRecords.Count > 0)
                    {
                        onProgress("正在清理舊版本檔案...", 82);
                        foreach (var record in deleteRecords)
                        {
                            // The existence check lets a file that vanished after backup pass
                            // without error.
                            if (File.Exists(record.LocalPath)) File.Delete(record.LocalPath);
                        }
                    }
                }

                // 4. 最終完整性驗證
                onProgress("執行最終完整性驗證...", 90);
                // Paths are normalized to forward slashes and compared case-insensitively, so
                // "UpdateWorker.dll" and "updateworker.dll" match.
                var stagedSelfUpdatePaths = new HashSet<string>(
                    selfUpdaterFiles.Select(file => NormalizeRelativePath(file.Path)),
                    StringComparer.OrdinalIgnoreCase);

                // Every manifest file is re-hashed, including ones that were unchanged and never
                // downloaded.
                foreach (var file in manifest.Files)
                {
                    string verifyPath;
                    if (stagedSelfUpdatePaths.Contains(NormalizeRelativePath(file.Path)))
                    {
                        if (selfUpdateStageDir == null)
                            throw new InvalidOperationException("UpdateWorker 自我更新 staging 狀態不一致。");

                        // UpdateWorker files are verified in the staging payload, because the
                        // installed copy was not replaced.
                        verifyPath = GetSafePath(Path.Combine(selfUpdateStageDir, "payload"), file.Path);
                    }
                    else
                    {
                        verifyPath = GetSafePath(_baseDir, file.Path);
                    }

                    if (!File.Exists(verifyPath)) throw new Exception($"遺失檔案: {file.Path}");
                    if (GetFileHash(verifyPath) != NormalizeHash(file.Hash))
                        throw new Exception($"檔案 {file.Path} 最終驗證失敗！");
                }

                // This loop walks the raw delete list, so every entry must now be absent,
                // including entries that were already missing at the start.
                foreach (string deletePath in manifest.DeleteFiles)
                {
                    string finalPath = GetSafePath(_baseDir, deletePath);
                    if (File.Exists(finalPath))
                        throw new Exception($"舊檔案刪除失敗: {deletePath}");
                }

                if (selfUpdateStageDir != null)
                {
                    // Written only after all verification passes and holds the target version; a
                    // stage folder without it is incomplete.
                    File.WriteAllText(Path.Combine(selfUpdateStageDir, "ready.flag"), _targetVersion);
                }

                // Written before committed is set, so if this write throws, the catch block still
                // rolls back.
                await WriteLocalVersionAsync();
                committed = true;
                // Does nothing when no backup folder was created, which is the case when only
                // UpdateWorker files changed.
                MarkBackupStatusSafe(backupDir, "success");
                CleanupSuccessfulBackups();

                try
                {
                    if (Directory.Exists(updateDir)) Directory.Delete(updateDir, true);
                }
                catch
                {
                    // 正式檔案已驗證完成，更新暫存清理失敗不視同套用失敗。
                }

                onProgress(
                    selfUpdaterFiles.Count > 0
                        ? "更新完成！UpdateWorker 將在下次啟動時自動更新。"
                        : "更新完成！",
                    100);
                // A failure after commit skips both recovery branches in the catch block and is
                // only rethrown.
                FinalizeUpdate();
            }
            catch (Exception updateException)
            {
                // Updates come first and deletions last. Rollback walks the list in reverse, so
                // deleted files are restored before overwritten ones.
                var rollbackRecords = updateRecords.Concat(deleteRecords).ToList();

                // When the rollback itself fails, the backup is marked "rollback_failed", the
                // stage is removed, and a new exception carrying both errors replaces the
                // original.
                if (applyStarted && !committed && rollbackRecords.Count > 0)
                {
                    try
                    {
                        onProgress("更新失敗，正在還原更新前版本...", 95);
                        Rollback(rollbackRecords);
                        MarkBackupStatusSafe(backupDir, "rollback");
                        onProgress("已還原更新前版本。", 100);
                    }
                    catch (Exception rollbackException)
                    {
                        MarkBackupStatusSafe(backupDir, "rollback_failed");
                        TryDeleteUncommittedSelfUpdate(selfUpdateStageDir);
                        throw new Exception(
                            $"更新失敗，而且自動還原也失敗。更新錯誤: {updateException.Message}；還原錯誤: {rollbackException.Message}",
                            new AggregateException(updateException, rollbackException));
                    }
                }
                // A half-prepared self-update stage is removed so it is never picked up. A backup
                // that never reached the apply step is marked "failed_preapply".
                if (!committed)
                {
                    if (!applyStarted) MarkBackupStatusSafe(backupDir, "failed_preapply");
                    TryDeleteUncommittedSelfUpdate(selfUpdateStageDir);
                }

                // Rethrows the original exception with its stack trace.
                throw;
            }
        }

        private async Task EnsureMainAppClosedAsync(Action<string, int> onProgress)
        {
            // The process name is the executable's file name without its extension: "bin/Main.exe"
            // gives "Main".
            string processName = Path.GetFileNameWithoutExtension(_mainAppExe);
            if (string.IsNullOrWhiteSpace(processName)) return;

            // Same-named processes running from other folders are ignored.
            var processes = Process.GetProcessesByName(processName)
                .Where(IsInstalledMainAppProcess)
                .ToList();

            if (processes.Count == 0) return;

            try
            {
                onProgress($"偵測到 POS 正在執行，共 {processes.Count} 個執行個體，正在要求正常關閉...", 64);

                foreach (var process in processes)
                {
                    try
                    {
                        // Only a close request is sent; no process is killed here. A process that
                        // has no window may not react to it.
                        if (!process.HasExited) process.CloseMainWindow();
                    }
                    catch
                    {
                        // Process may have exited between discovery and request.
                    }
                }

                DateTime deadline = DateTime.UtcNow + MainAppCloseTimeout;
                // A process whose HasExited check throws counts as not running.
                while (DateTime.UtcNow < deadline)
                {
                    bool anyRunning = false;
                    foreach (var process in processes)
                    {
                        try
                        {
                            if (!process.HasExited)
                            {
                                anyRunning = true;
                                break;
                            }
                        }
                        catch
                        {
                            // A process that cannot be inspected is no longer reliable for file access.
                        }
                    }

                    if (!anyRunning)
                    {
                        onProgress("POS 已正常關閉，準備套用更新...", 64);
                        return;
                    }

                    await Task.Delay(500);
                }

                // After the timeout, the IDs still alive are collected for the error message.
                var runningIds = new List<int>();
                foreach (var process in processes)
                {
                    try
                    {
                        if (!process.HasExited) runningIds.Add(process.Id);
                    }
                    catch
                    {
                        // The remaining live process IDs are enough for diagnostics.
                    }
                }

                // Thrown before any backup exists, so the caller sees a plain cancellation.
                throw new InvalidOperationException(
                    $"{Path.GetFileName(_mainAppExe)} 尚未完全關閉，已取消更新。請先正常關閉主程式後再重新執行 Launcher。" +
                    (runningIds.Count > 0 ? $" 仍在執行的 PID: {string.Join(", ", runningIds)}" : ""));
            }
            finally
            {
                // Process handles are released on every path, including the return and the throw.
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Matches the configured path or the same file name at the install root. For mainAppExe
        /// "bin/Main.exe", both &lt;base&gt;\bin\Main.exe and &lt;base&gt;\Main.exe match. If
        /// reading MainModule throws, the result is no match.
        /// </summary>
        private bool IsInstalledMainAppProcess(Process process)
        {
            try
            {
                string? executablePath = process.MainModule?.FileName;
                if (string.IsNullOrWhiteSpace(executablePath)) return false;

                string configuredPath = GetSafePath(_baseDir, _mainAppExe);
                string flatInstallPath = Path.Combine(_baseDir, Path.GetFileName(_mainAppExe));
                string fullProcessPath = Path.GetFullPath(executablePath);

                return fullProcessPath.Equals(Path.GetFullPath(configuredPath), StringComparison.OrdinalIgnoreCase) ||
                       fullProcessPath.Equals(Path.GetFullPath(flatInstallPath), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private bool NeedUpdate(FileEntry remoteFile)
        {
            string localPath = GetSafePath(_baseDir, remoteFile.Path);
            if (!File.Exists(localPath)) return true;

            var info = new FileInfo(localPath);
            // The cheap size check runs first, so only files with matching sizes are hashed.
            if (info.Length != remoteFile.Size) return true;

            return GetFileHash(localPath) != NormalizeHash(remoteFile.Hash);
        }

        private string NormalizeHash(string hash)
        {
            // Computed hashes are lowercase hex, so a manifest value " AB12 " compares as "ab12".
            return hash.Trim().ToLowerInvariant();
        }

        private bool IsSelfUpdaterFile(FileEntry file)
        {
            string relativePath = NormalizeRelativePath(file.Path);

            // 自身更新只接受安裝根目錄中的 UpdateWorker 產物，避免 manifest 指向子目錄中的同名檔。
            if (relativePath.Contains('/')) return false;

            // Only these four file names count, compared case-insensitively.
            string fileName = Path.GetFileName(relativePath);
            return fileName.Equals("UpdateWorker.exe", StringComparison.OrdinalIgnoreCase) ||
                   fileName.Equals("UpdateWorker.dll", StringComparison.OrdinalIgnoreCase) ||
                   fileName.Equals("UpdateWorker.deps.json", StringComparison.OrdinalIgnoreCase) ||
                   fileName.Equals("UpdateWorker.runtimeconfig.json", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies the helper files from the update folder into .selfupdate/&lt;version&gt;/payload
        /// and re-checks each copy's size and hash. It then writes a manifest listing only these
        /// files and returns the stage folder.
        /// </summary>
        private string StageSelfUpdaterFiles(IReadOnlyCollection<FileEntry> selfUpdaterFiles, string updateDir)
        {
            string rootDir = Path.Combine(_baseDir, SelfUpdateRootName);
            Directory.CreateDirectory(rootDir);

            string stageDir = Path.Combine(rootDir, _targetVersion);
            // An earlier stage for the same version is removed first, so no stale files mix with
            // the new payload.
            if (Directory.Exists(stageDir)) Directory.Delete(stageDir, true);

            string payloadDir = Path.Combine(stageDir, "payload");
            Directory.CreateDirectory(payloadDir);

            var stagedManifest = new Manifest { Version = _targetVersion };
            foreach (var file in selfUpdaterFiles)
            {
                string sourcePath = GetSafePath(updateDir, file.Path);
                string targetPath = GetSafePath(payloadDir, file.Path);
                EnsureDirectory(targetPath);
                File.Copy(sourcePath, targetPath, true);

                if (!File.Exists(targetPath) ||
                    new FileInfo(targetPath).Length != file.Size ||
                    GetFileHash(targetPath) != NormalizeHash(file.Hash))
                {
                    throw new Exception($"UpdateWorker 自我更新 staging 驗證失敗: {file.Path}");
                }

                stagedManifest.Files.Add(new FileEntry
                {
                    Path = file.Path,
                    Hash = file.Hash,
                    Size = file.Size
                });
            }

            // staging manifest 只代表 UpdateWorker helper payload。
            File.WriteAllText(Path.Combine(stageDir, "manifest.txt"), stagedManifest.ToTxt());
            return stageDir;
        }

        private void TryDeleteUncommittedSelfUpdate(string? stageDir)
        {
            if (string.IsNullOrWhiteSpace(stageDir)) return;

            try
            {
                if (Directory.Exists(stageDir)) Directory.Delete(stageDir, true);
            }
            catch
            {
                // 清理失敗可以留給下次啟動偵測；不能因此掩蓋真正更新錯誤。
            }
        }

        /// <summary>
        /// Each call throws on the first unsafe path, so one bad entry rejects the whole manifest.
        /// </summary>
        private void ValidateManifestPaths(Manifest manifest)
        {
            foreach (var file in manifest.Files)
            {
                GetSafePath(_baseDir, file.Path);
            }

            foreach (string deletePath in manifest.DeleteFiles)
            {
                GetSafePath(_baseDir, deletePath);
                ValidateDeletePath(deletePath);
            }
        }

        private void ValidateDeletePath(string relativePath)
        {
            // Matching is case-insensitive on slash-normalized text: "Data\x.db" becomes
            // "data/x.db" and is refused.
            string normalized = NormalizeRelativePath(relativePath);
            string lower = normalized.ToLowerInvariant();

            bool allowed =
                lower != "version.txt" &&
                lower != "launcher.state" &&
                lower != "launcher.config.json" &&
                lower != "launcher.exe" &&
                lower != NormalizeRelativePath(_mainAppExe).ToLowerInvariant() &&
                lower != "updateworker.exe" &&
                lower != "updateworker.dll" &&
                lower != "updateworker.deps.json" &&
                lower != "updateworker.runtimeconfig.json" &&
                !lower.StartsWith("data/") &&
                !lower.StartsWith("logs/") &&
                !lower.StartsWith("config/") &&
                !lower.StartsWith("cert/") &&
                !lower.StartsWith("backup/") &&
                !lower.StartsWith("update/") &&
                !lower.StartsWith(".selfupdate/");

            if (!allowed)
                throw new InvalidDataException($"Manifest 不允許刪除系統保護檔案: {relativePath}");
        }

        /// <summary>
        /// ".." segments are resolved first, then the result must start with the root plus a
        /// separator. With root "C:\App", "..\App2\x" resolves to "C:\App2\x" and throws. An entry
        /// that resolves to the root itself also fails.
        /// </summary>
        private string GetSafePath(string rootPath, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
                throw new InvalidDataException("檔案路徑不可為空白。");

            if (Path.IsPathRooted(relativePath))
                throw new InvalidDataException($"Manifest 包含不安全的絕對路徑: {relativePath}");

            // Trailing separators are removed, so the one appended at the prefix check appears
            // exactly once.
            string fullRoot = Path.GetFullPath(rootPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullPath = Path.GetFullPath(Path.Combine(fullRoot, relativePath));

            if (!fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Manifest 路徑超出安裝目錄: {relativePath}");

            return fullPath;
        }

        private string CreateBackupDirectory()
        {
            string backupRoot = Path.Combine(_baseDir, "backup");
            Directory.CreateDirectory(backupRoot);

            // The folder name is local time to the millisecond, so backups from one run never
            // share a folder.
            string directory = Path.Combine(backupRoot, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
            Directory.CreateDirectory(directory);
            return directory;
        }

        private void MarkBackupStatusSafe(string? backupDir, string status)
        {
            // Does nothing when no backup folder exists. Write errors are swallowed.
            if (string.IsNullOrWhiteSpace(backupDir) || !Directory.Exists(backupDir)) return;

            try
            {
                File.WriteAllText(Path.Combine(backupDir, BackupStatusFileName), status.Trim().ToLowerInvariant());
            }
            catch
            {
                // 備份狀態寫入失敗不能掩蓋真正的更新結果。
            }
        }

        private void CleanupSuccessfulBackups()
        {
            try
            {
                string backupRoot = Path.Combine(_baseDir, "backup");
                if (!Directory.Exists(backupRoot)) return;

                // Folders without a readable status file, or with another status, are left out and
                // never deleted here.
                var successfulBackups = Directory.GetDirectories(backupRoot)
                    .Select(path => new DirectoryInfo(path))
                    .Where(info =>
                    {
                        string statusPath = Path.Combine(info.FullName, BackupStatusFileName);
                        if (!File.Exists(statusPath)) return false;
                        try
                        {
                            return File.ReadAllText(statusPath).Trim().Equals("success", StringComparison.OrdinalIgnoreCase);
                        }
                        catch
                        {
                            return false;
                        }
                    })
                    .OrderByDescending(info => info.LastWriteTimeUtc)
                    .ToList();

                foreach (var old in successfulBackups.Skip(SuccessfulBackupRetentionCount))
                {
                    try
                    {
                        old.Delete(true);
                    }
                    catch
                    {
                        // 舊備份清理失敗不影響已驗證完成的新版本。
                    }
                }
            }
            catch
            {
                // 備份輪替是維護作業，不能把已完成的更新改判失敗。
            }
        }

        /// <summary>
        /// The first pass restores originals from backup and deletes files that had none. The
        /// second pass checks that each restored file's hash equals its backup and each new file is
        /// gone. A missing backup throws at once and leaves the remaining records unprocessed.
        /// </summary>
        private void Rollback(IEnumerable<BackupRecord> records)
        {
            var list = records.ToList();

            // Undo deletions first, then restore file contents.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var record = list[i];
                if (record.HadOriginal)
                {
                    if (!File.Exists(record.BackupPath))
                        throw new FileNotFoundException($"Rollback 找不到備份檔案: {record.RelativePath}", record.BackupPath);

                    EnsureDirectory(record.LocalPath);
                    File.Copy(record.BackupPath, record.LocalPath, true);
                }
                else if (File.Exists(record.LocalPath))
                {
                    File.Delete(record.LocalPath);
                }
            }

            foreach (var record in list)
            {
                if (record.HadOriginal)
                {
                    if (!File.Exists(record.LocalPath))
                        throw new Exception($"Rollback 後遺失檔案: {record.RelativePath}");

                    if (GetFileHash(record.LocalPath) != GetFileHash(record.BackupPath))
                        throw new Exception($"Rollback 後檔案驗證失敗: {record.RelativePath}");
                }
                else if (File.Exists(record.LocalPath))
                {
                    throw new Exception($"Rollback 後新增檔案仍存在: {record.RelativePath}");
                }
            }
        }

        private Task WriteLocalVersionAsync()
        {
            // Reached only after full verification, or when nothing needed changing.
            return File.WriteAllTextAsync(
                Path.Combine(_baseDir, "version.txt"),
                _targetVersion);
        }

        private string GetFileHash(string filePath)
        {
            using var stream = File.OpenRead(filePath);
            // Lowercase 64-character hex, the same format as CalculateHash, so the two results
            // compare directly.
            return BitConverter.ToString(SHA256.HashData(stream))
                .Replace("-", "").ToLowerInvariant();
        }

        private string CalculateHash(byte[] data) =>
            BitConverter.ToString(SHA256.HashData(data)).Replace("-", "").ToLowerInvariant();

        private static string NormalizeRelativePath(string path)
        {
            // Only swaps separators and trims; ".." and letter case are left as they are.
            return path.Replace('\\', '/').Trim();
        }

        private string EnsureTrailingSeparator(string path)
        {
            return path.EndsWith(Path.DirectorySeparatorChar)
                ? path
                : path + Path.DirectorySeparatorChar;
        }

        private void ResetDirectory(string path)
        {
            // Recursive delete followed by create, so the folder always ends up empty.
            if (Directory.Exists(path)) Directory.Delete(path, true);
            Directory.CreateDirectory(path);
        }

        private void EnsureDirectory(string filePath)
        {
            string? dir = Path.GetDirectoryName(filePath);
            // Creates the parent folder of a file path; a path with no directory part is skipped.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// One installed path touched by the update: where it lives, where its backup copy is, and
        /// whether an original existed to restore.
        /// </summary>
        private sealed class BackupRecord
        {
            public BackupRecord(string relativePath, string localPath, string backupPath, bool hadOriginal)
            {
                RelativePath = relativePath;
                LocalPath = localPath;
                BackupPath = backupPath;
                HadOriginal = hadOriginal;
            }

            public string RelativePath { get; }
            public string LocalPath { get; }
            public string BackupPath { get; }
            public bool HadOriginal { get; }
        }

        /// <summary>
        /// If the main executable exists, it is started with its own folder as the working
        /// directory and the WinForms application exits. Otherwise a message box shows the expected
        /// path, and the application exits anyway.
        /// </summary>
        private void FinalizeUpdate()
        {
            string fullTargetPath = GetSafePath(_baseDir, _mainAppExe);

            if (File.Exists(fullTargetPath))
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = fullTargetPath,
                    WorkingDirectory = Path.GetDirectoryName(fullTargetPath)
                };
                Process.Start(startInfo);
                System.Windows.Forms.Application.Exit();
            }
            else
            {
                System.Windows.Forms.MessageBox.Show($"找不到主程式，請確認路徑: {fullTargetPath}");
            }
            System.Windows.Forms.Application.Exit();
        }
    }
}
