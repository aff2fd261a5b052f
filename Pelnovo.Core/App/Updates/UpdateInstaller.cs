/*
 * Applies an update package to an install directory. RunUpdateAsync waits for the parent process
 * to exit, extracts the zip into a per-run temp folder, and verifies each manifest entry by size
 * and SHA-256. It then copies the files about to be replaced into a timestamped backup and writes
 * each new file through a ".new" copy and a move. If writing throws, the backup index drives a
 * per-file rollback. On success, files listed in the previous inventory but absent from the new
 * manifest are deleted, and the new inventory is saved. The inventory file in the install
 * directory carries state from one run to the next: it is read before the backup and rewritten
 * only after writing and cleanup.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using A;

namespace App.Updates;

/// <summary>
/// 真正执行升级的地方。
/// 顺序是：等待程序退出 -> 解压 -> 校验更新包完整性 -> 备份旧版本 -> 逐文件覆盖 -> 失败则回滚 -> 清理旧残留。
/// </summary>
public static class UpdateInstaller
{
    /// <summary>
    /// The manifest must sit at the root of the extracted package; if it is missing, the package is
    /// rejected.
    /// </summary>
    private const string ManifestFileName = "update-manifest.json";
    /// <summary>
    /// Written into the install directory with one relative path per line; the next run reads it to
    /// learn which files the installed version owns.
    /// </summary>
    private const string InventoryFile = ".pelnovo-files.json";

    /// <summary>解析启动参数；格式不对就返回 false。</summary>
    public static bool TryParseUpdateArgs(string[] args, out ApplyOptions? options)
    {
        // Set to null first, so every false return leaves options null.
        options = null;
        // Expected layout is --apply-update, package path, install dir, parent pid, and anything
        // after the fourth argument is ignored. For example,
        // ["--apply-update","pkg.zip","C:\\App","1234"] gives two absolute paths and pid 1234.
        if (args.Length < 4) return false;
        if (!string.Equals(args[0], "--apply-update", StringComparison.OrdinalIgnoreCase)) return false;
        if (!int.TryParse(args[3], out var pid)) return false;
        // Paths are made absolute here, so later Path.Combine calls and prefix checks work on full
        // paths.
        options = new ApplyOptions(Path.GetFullPath(args[1]), Path.GetFullPath(args[2]), pid);
        return true;
    }

    /// <summary>执行完整升级流程。</summary>
    public static async Task<ApplyResult> RunUpdateAsync(ApplyOptions request, IProgress<ApplyProgress>? progress = null, CancellationToken cancellation = default)
    {
        // Each milestone goes to the optional progress sink and to the log. The per-file updates
        // in the write loop call progress directly and are not logged.
        void ReportProgress(string message, double value)
        {
            progress?.Report(new ApplyProgress(message, value));
            UpdateLogger.WriteLog(message);
        }

        // These checks run before the try block, so a missing package or directory returns without
        // creating or deleting any temp folder.
        if (!File.Exists(request.PackagePath))
            return ApplyResult.Failed("找不到更新包，请重新下载或换一个文件");
        if (!Directory.Exists(request.InstallDir))
            return ApplyResult.Failed("找不到程序目录，无法更新");

        // Each run gets a fresh GUID folder under the system temp path, so leftovers from another
        // run never mix in. The finally block removes the whole tempRoot.
        var tempRoot = Path.Combine(Path.GetTempPath(), "PelnovoUpdate", Guid.NewGuid().ToString("N"));
        var stagingDir = Path.Combine(tempRoot, "stage");

        try
        {
            // 1. 等主程序彻底退出，否则文件会被占用而写不进去。
            ReportProgress("正在等待程序退出…", 0.02);
            // WaitForProcessExit treats an unknown or already-gone pid as exited, so only a
            // process still alive after 60 seconds stops the update.
            if (!WaitForProcessExit(request.ParentPid, TimeSpan.FromSeconds(60)))
                return ApplyResult.Failed("程序仍在运行，已取消更新。请手动关闭后重试");

            // 2. 解压到临时目录（在校验之前先放出来，方便逐文件比对）。
            ReportProgress("正在解压更新包…", 0.08);
            Directory.CreateDirectory(stagingDir);
            // The token only stops the Task.Run from starting; extraction that has begun is not
            // interrupted by it.
            await Task.Run(() => ExtractSafely(request.PackagePath, stagingDir), cancellation);

            var manifestPath = Path.Combine(stagingDir, ManifestFileName);
            if (!File.Exists(manifestPath))
                return ApplyResult.Failed("更新包缺少清单文件，可能不是本产品的更新包，已拒绝");

            PackageManifest? manifest;
            try
            {
                var json = await File.ReadAllTextAsync(manifestPath, cancellation);
                // Deserialize returns null for a JSON "null" document, and that case is rejected
                // below. Read errors other than JsonException reach the outer catch.
                manifest = JsonSerializer.Deserialize<PackageManifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (JsonException)
            {
                return ApplyResult.Failed("更新包清单格式损坏，已拒绝");
            }

            if (manifest == null || manifest.Files.Count == 0 || string.IsNullOrWhiteSpace(manifest.Version))
                return ApplyResult.Failed("更新包清单为空，已拒绝");

            // 3. 逐文件校验长度和哈希。这一步挡住两件事：
            //    - 下载过程中被截断或损坏的包；
            //    - 包内混入了不该有的文件（清单里没写的文件，一律不会对外部生效）。
            ReportProgress($"正在校验 {manifest.Files.Count} 个文件…", 0.16);
            // VerifyStage returns the first error message, or null when every manifest entry
            // exists and matches.
            var verifyError = await Task.Run(() => VerifyStage(stagingDir, manifest, cancellation), cancellation);
            if (verifyError != null) return ApplyResult.Failed(verifyError);

            // 4. 备份旧版本。只备份清单里会被覆盖，以及上一版清单里标记过的旧文件。
            //    不能"备份并清空整个目录"——那样一旦写入失败，用户机器上就什么都不剩了。
            ReportProgress("正在备份当前版本…", 0.32);
            // The folder name is the sanitized version, an underscore, and the local time as
            // yyyyMMdd_HHmmss. For example, version "1.2.0 beta" contributes "1.2.0beta".
            var backupDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Pelnovo", "Backups", $"{SanitizeForPath(manifest.Version)}_{DateTime.Now:yyyyMMdd_HHmmss}");
            // Read before any file is overwritten, so it still lists the installed version's
            // files. It feeds both the backup set and the stale-file cleanup.
            var previousFiles = ReadInventory(request.InstallDir);
            var backup = await Task.Run(() => BackupFiles(request.InstallDir, manifest, previousFiles, backupDir, cancellation), cancellation);
            if (!backup.Success)
                return ApplyResult.Failed(backup.Error ?? "备份失败，已取消更新");

            // 5. 逐文件替换：先写 .new 再 Move，尽量缩小文件被半写的窗口。
            //    文件名单在最后单独落盘，只有这一次完整成功之后，
            //    下一次更新才会按新名单清理旧文件。
            ReportProgress("正在写入新版本…", 0.45);
            // Only files whose move completed are recorded. Rollback walks this list, so files the
            // loop never reached are left untouched.
            var writtenFiles = new List<string>();
            try
            {
                var done = 0;
                foreach (var file in manifest.Files)
                {
                    cancellation.ThrowIfCancellationRequested();
                    var src = Path.Combine(stagingDir, file.Path);
                    var dst = Path.Combine(request.InstallDir, file.Path);
                    // Manifest paths may point into subfolders that do not exist yet in the
                    // install directory.
                    Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                    // The copy goes to a sibling ".new" file, then a move replaces the
                    // destination. The target therefore changes in a single step rather than
                    // during a long copy.
                    var temp = dst + ".new";
                    await Task.Run(() =>
                    {
                        File.Copy(src, temp, overwrite: true);
                        File.Move(temp, dst, overwrite: true);
                    }, cancellation);
                    writtenFiles.Add(file.Path);
                    done++;
                    // Maps the write phase onto 0.45–0.85. With 4 files, after the second one the
                    // value is 0.45 + 0.40*2/4 = 0.65.
                    progress?.Report(new ApplyProgress("正在写入新版本…", 0.45 + 0.40 * done / manifest.Files.Count));
                }
            }
            catch (Exception ex)
            {
                // Cancellation during writing also lands here, because OperationCanceledException
                // is an Exception. The update is rolled back and this message is returned instead
                // of the "cancelled" one.
                UpdateLogger.WriteLog("写入失败：" + ex.Message);
                ReportProgress("写入失败，正在回滚…", 0.9);
                // No token is passed, so rollback and temp cleanup still run after cancellation.
                await Task.Run(() =>
                {
                    RollBack(request.InstallDir, backup, writtenFiles);
                    // Removes a ".new" copy left behind by the file whose write failed.
                    CleanStaleTempFiles(request.InstallDir, manifest.Files);
                });
                return ApplyResult.Failed("写入新版本失败，已回滚到更新前的状态：" + ex.Message);
            }

            // 6. 残留文件的定义是："上一版名单记录过、这一次新清单不再包含"的文件。
            //    只认名单记录的文件，用户自己放进程序目录里的其它文件不会被牵连删除。
            //    走到这里说明所有文件都已经完整写入，
            //    清不掉几个残留旧文件只记日志，不把整次更新判成失败。
            ReportProgress("正在清理旧版本残留…", 0.88);
            // Used only for the count in the final log line.
            var removedOld = new List<string>();
            foreach (var oldPath in previousFiles)
            {
                // The case-insensitive match agrees with the comparer used for the backup set;
                // each old path is checked against the whole manifest.
                if (manifest.Files.Any(f => string.Equals(f.Path, oldPath, StringComparison.OrdinalIgnoreCase)))
                    continue;  // 新版本里还在用的文件，绝不删
                var dst = Path.Combine(request.InstallDir, oldPath);
                try
                {
                    // Files already gone are skipped silently. A failed delete is logged and the
                    // loop moves on.
                    if (File.Exists(dst))
                    {
                        File.Delete(dst);
                        removedOld.Add(oldPath);
                    }
                }
                catch (Exception ex)
                {
                    UpdateLogger.WriteLog("清理旧文件失败 " + oldPath + "：" + ex.Message);
                }
            }

            // 7. 写入和清理都走完之后，才把本次的文件名单落盘，供下一次更新清理残留。
            await File.WriteAllLinesAsync(
                Path.Combine(request.InstallDir, InventoryFile),
                manifest.Files.Select(f => f.Path),
                cancellation);

            ReportProgress("更新完成", 1.0);
            // The parent of backupDir is the Backups root, and old backups are pruned only after a
            // successful update.
            CleanOldBackups(Path.GetDirectoryName(backupDir)!);
            UpdateLogger.WriteLog($"更新完成，共写入 {writtenFiles.Count} 个文件，删除 {removedOld.Count} 个旧文件");
            return ApplyResult.Succeeded(manifest.Version, backupDir);
        }
        catch (OperationCanceledException)
        {
            // Cancellation before the write loop returns here, and the finally block still removes
            // the temp folder.
            return ApplyResult.Failed("更新已取消");
        }
        catch (Exception ex)
        {
            UpdateLogger.WriteLog("更新异常：" + ex);
            return ApplyResult.Failed("更新失败：" + ex.Message);
        }
        finally
        {
            // Runs on every exit path, including the early returns for a missing manifest or
            // failed verification.
            TryDeleteDirectory(tempRoot);
        }
    }

    /// <summary>启动新版本主程序。返回是否成功发起启动。</summary>
    public static bool TryStartApplication(string installDir, out string? error)
    {
        error = null;
        try
        {
            // The executable name is fixed and resolved inside the install directory.
            var exe = Path.Combine(installDir, "Pelnovo.exe");
            if (!File.Exists(exe))
            {
                error = "程序主文件不存在，无法自动启动，请手动打开程序目录里的 Pelnovo.exe";
                return false;
            }
            // The started process is not kept. True only means Process.Start did not throw.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = installDir });
            return true;
        }
        catch (Exception ex)
        {
            error = "自动启动失败：" + ex.Message;
            return false;
        }
    }

    // ---------- 内部实现 ----------

    private static bool WaitForProcessExit(int pid, TimeSpan timeout)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has that id, which is
            // handled below as already exited.
            using var process = Process.GetProcessById(pid);
            if (process.HasExited) return true;
            // Returns false if the process is still running when the timeout elapses; 60 seconds
            // becomes 60000 ms.
            return process.WaitForExit((int)timeout.TotalMilliseconds);
        }
        catch (ArgumentException)
        {
            return true;     // 进程已经不存在
        }
        catch (InvalidOperationException)
        {
            // An InvalidOperationException while querying the process is also treated as the
            // process having exited.
            return true;
        }
    }

    /// <summary>解压时逐条校验路径，防止包内带有 ../ 把文件解到目录外面（Zip Slip）。</summary>
    private static void ExtractSafely(string zipPath, string destDir)
    {
        // The root ends with exactly one separator, so a sibling folder such as "stage2" cannot
        // pass the prefix test for "stage".
        var root = Path.GetFullPath(destDir).TrimEnd(Path.DirectorySeparatorChar)
                   + Path.DirectorySeparatorChar;
        using (var archive = ZipFile.OpenRead(zipPath))
        {
            foreach (var entry in archive.Entries)
            {
                // Pure directory entries, which have an empty Name and a trailing slash, need no
                // check.
                if (string.IsNullOrEmpty(entry.Name) && entry.FullName.EndsWith('/'))
                    continue;
                // Each entry is resolved against destDir, so ".." segments or rooted names that
                // land outside root throw before anything is extracted.
                var target = Path.GetFullPath(Path.Combine(destDir, entry.FullName));
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("更新包内含有越界路径，已拒绝解压");
            }
        }
        // Extraction starts only after every entry passed the check above.
        ZipFile.ExtractToDirectory(zipPath, destDir, overwriteFiles: true);
    }

    /// <summary>按清单逐文件校验长度和 SHA256，任意一份不对就整体拒绝。</summary>
    private static string? VerifyStage(string stageDir, PackageManifest manifest, CancellationToken ct)
    {
        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            var path = Path.Combine(stageDir, file.Path);
            if (!File.Exists(path))
                return "更新包不完整：缺少 " + file.Path;

            var info = new FileInfo(path);
            // A manifest size of 0 skips the length check, but the hash is still compared.
            if (file.Size > 0 && info.Length != file.Size)
                return "更新包文件大小不符：" + file.Path;

            // The stream is disposed at the end of each iteration, before the next file is opened.
            using var stream = File.OpenRead(path);
            // Produces lowercase hex, and the comparison is case-insensitive, so either case in
            // the manifest matches.
            var hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            if (!string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                return "更新包文件校验失败：" + file.Path;
        }
        return null;
    }

    /// <summary>只备份即将被覆盖的文件（本次清单里的 + 上一次清单里的），不碰其它目录。</summary>
    private static BackupResult BackupFiles(
        string installDir,
        PackageManifest manifest,
        IReadOnlyList<string> previousInventory,
        string backupDir,
        CancellationToken ct)
    {
        // Maps each relative path to its backup copy, or to an empty string when the file did not
        // exist before the update.
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The union of the new manifest and the previous inventory. The case-insensitive set means
        // a path listed in both is backed up once.
        foreach (var file in manifest.Files) targets.Add(file.Path);
        foreach (var file in previousInventory) targets.Add(file);

        try
        {
            foreach (var relative in targets)
            {
                ct.ThrowIfCancellationRequested();
                var src = Path.Combine(installDir, relative);
                if (!File.Exists(src))
                {
                    index[relative] = string.Empty;   // 记录"原本不存在"，回滚时删除
                    continue;
                }
                var dst = Path.Combine(backupDir, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                File.Copy(src, dst, overwrite: true);
                index[relative] = dst;
            }
            return new BackupResult(true, null, index);
        }
        catch (Exception ex)
        {
            // The partial index is returned, but RunUpdateAsync stops before writing anything, so
            // copies already made simply stay in backupDir.
            return new BackupResult(false, "备份当前版本失败：" + ex.Message, index);
        }
    }

    /// <summary>
    /// For each applied path, the backup copy is restored if one exists; otherwise the new file is
    /// deleted. An empty index entry marks a path that did not exist before the update. Errors are
    /// logged per file and the loop continues.
    /// </summary>
    private static void RollBack(string installDir, BackupResult backup, List<string> applied)
    {
        foreach (var relative in applied)
        {
            try
            {
                var dst = Path.Combine(installDir, relative);
                if (backup.Index.TryGetValue(relative, out var original) && original.Length > 0 && File.Exists(original))
                    File.Copy(original, dst, overwrite: true);
                else if (File.Exists(dst))
                    File.Delete(dst);
            }
            catch (Exception ex)
            {
                UpdateLogger.WriteLog("回滚失败 " + relative + "：" + ex.Message);
            }
        }
    }

    /// <summary>
    /// 读取上一版留下的文件清单（没有就返回空集合）。
    /// 所有逐文件清理操作都只作用于这里面列出的文件，绝不扫描目录后猜哪些该删。
    /// </summary>
    private static IReadOnlyList<string> ReadInventory(string installDir)
    {
        try
        {
            var path = Path.Combine(installDir, InventoryFile);
            if (!File.Exists(path)) return Array.Empty<string>();
            // Lines are trimmed, and blank lines or lines containing ".." are dropped before the
            // paths are used for backup and deletion.
            return File.ReadAllLines(path)
                       .Select(line => line.Trim())
                       // 防御性过滤：跳过空行和带 .. 的路径
                       .Where(line => line.Length > 0 && !line.Contains(".."))
                       .ToList();
        }
        catch
        {
            // Any read error yields an empty list: cleanup then deletes nothing, and the backup
            // covers only manifest files.
            return Array.Empty<string>();
        }
    }

    /// <summary>回滚后清掉写入过程中残留的 .new 临时文件。</summary>
    private static void CleanStaleTempFiles(string installDir, IEnumerable<ManifestFile> files)
    {
        foreach (var file in files)
        {
            try
            {
                // Matches the ".new" naming used in the write loop.
                var path = Path.Combine(installDir, file.Path) + ".new";
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }
    }

    /// <summary>备份目录只保留最近两份，避免长期用下来把磁盘吃满。</summary>
    private static void CleanOldBackups(string backupRoot)
    {
        try
        {
            if (!Directory.Exists(backupRoot)) return;
            // Sorted newest first by creation time, so Skip(2) keeps the two newest folders,
            // normally including the one just created.
            var dirs = new DirectoryInfo(backupRoot).GetDirectories()
                                                    .OrderByDescending(d => d.CreationTimeUtc)
                                                    .ToArray();
            foreach (var dir in dirs.Skip(2))
                dir.Delete(recursive: true);
        }
        catch { }
    }

    /// <summary>
    /// Keeps only ASCII letters, digits, '-', '.' and '_'. For example, "v2.1 (beta)" becomes
    /// "v2.1beta".
    /// </summary>
    private static string SanitizeForPath(string text)
        => new(text.Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_').ToArray());

    /// <summary>
    /// Any error is swallowed, so a failed temp cleanup never changes the update result.
    /// </summary>
    private static void TryDeleteDirectory(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); } catch { }
    }

    /// <summary>
    /// Index is built by BackupFiles and read by RollBack to decide between restoring and deleting.
    /// </summary>
    private sealed record BackupResult(bool Success, string? Error, Dictionary<string, string> Index);
}
