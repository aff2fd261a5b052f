/*
 * Compares the server's latest version with the entry assembly's version, streams the package into
 * a uniquely named temp zip, then hands installation to a copy of the program folder started in
 * update mode. Both requests share one static HttpClient with a 30-second timeout, and each
 * instance resolves the endpoint once. Callers run CheckAsync, pass its manifest to DownloadAsync,
 * then give the downloaded path to ApplyUpdate and exit. Handled failures come back as results
 * with messages for the user.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Pelnovo.Support;

namespace A;

/// <summary>更新源里的最新版本记录。</summary>
public sealed class UpdateManifest
{
    public string Latest { get; set; } = string.Empty;

    public string Notes { get; set; } = string.Empty;
}

/// <summary>检查更新的结果；CurrentVersion 是本程序的版本。</summary>
public sealed record UpdateCheckResult(bool Success, string? Error, bool HasUpdate, UpdateManifest? Manifest, string CurrentVersion);

/// <summary>下载或交接更新的结果；下载成功时 FilePath 是更新包。</summary>
public sealed record UpdateStepResult(bool Success, string? Error, string? FilePath = null);

/// <summary>
/// 检查更新、下载更新包，再把安装交给临时目录里的程序副本（升级模式）。
/// 服务器地址与商店客户端相同（ApiBase）。
/// </summary>
public sealed class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Case-insensitive matching maps JSON keys to the properties whatever their casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Resolved once when the instance is built; an empty or whitespace value makes IsConfigured
    /// false.
    /// </summary>
    private readonly string endpoint = ApiBase.Resolve();

    public bool IsConfigured => !string.IsNullOrWhiteSpace(endpoint);

    /// <summary>取最新版本记录，与本程序版本比较。</summary>
    public async Task<UpdateCheckResult> CheckAsync()
    {
        var v = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);
        var current = new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
        UpdateCheckResult Fail(string error) => new(false, error, false, null, current.ToString());
        try
        {
            using var resp = await Http.GetAsync(endpoint + "/api/public/update/latest?app=pelnovo");
            if (!resp.IsSuccessStatusCode) return Fail($"检查更新失败（服务器返回 {(int)resp.StatusCode}），请稍后重试");
            var manifest = await resp.Content.ReadFromJsonAsync<UpdateManifest>(JsonOpts);
            // A Latest value that does not parse gets the same message as malformed JSON.
            if (manifest is null || !Version.TryParse(manifest.Latest, out var latest)) return Fail("服务器返回的数据无法识别，请稍后重试");
            // Version compares each part as a number, so 1.10.0 is newer than 1.9.0.
            return new(true, null, latest > current, manifest, current.ToString());
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its timeout as a TaskCanceledException.
            return Fail("检查更新超时，请检查网络后重试");
        }
        catch (HttpRequestException)
        {
            return Fail("无法连接服务器，请检查网络后重试");
        }
        catch (JsonException)
        {
            return Fail("服务器返回的数据无法识别，请稍后重试");
        }
    }

    /// <summary>把更新包下载到临时文件，按 0..1 报告进度。</summary>
    public async Task<UpdateStepResult> DownloadAsync(UpdateManifest manifest, IProgress<double> progress)
    {
        // A fresh Guid in the name keeps repeated downloads of the same version apart.
        var path = Path.Combine(Path.GetTempPath(), $"Pelnovo-{manifest.Latest}-{Guid.NewGuid():N}.zip");
        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body streams to
            // disk instead of being buffered in memory.
            using var resp = await Http.GetAsync(
                endpoint + "/api/public/update/package?version=" + Uri.EscapeDataString(manifest.Latest),
                HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode) return new(false, $"下载失败（服务器返回 {(int)resp.StatusCode}），请稍后重试");

            // Without a Content-Length header the total is 0, and only the final report of 1 is
            // sent.
            var total = resp.Content.Headers.ContentLength ?? 0;
            await using (var source = await resp.Content.ReadAsStreamAsync())
            await using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    // Example: with 200,000 bytes in total, a first full 81,920-byte chunk reports
                    // about 0.41.
                    if (total > 0) progress.Report((double)done / total);
                }
            }
            progress.Report(1);
            return new(true, null, path);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // The partial file is removed before the failure is returned; other exception types
            // propagate.
            File.Delete(path);
            return new(false, "下载更新包失败，请检查网络后重试");
        }
    }

    /// <summary>
    /// 运行中的程序改不了自己的文件：把程序目录复制到 %TEMP%/PelnovoUpdater/&lt;id&gt;，
    /// 由副本以 <c>--apply-update "&lt;zip&gt;" "&lt;安装目录&gt;" &lt;pid&gt;</c> 执行安装。调用方随后退出。
    /// </summary>
    public UpdateStepResult ApplyUpdate(string zipPath)
    {
        try
        {
            var installDir = AppContext.BaseDirectory;
            // A new Guid folder for each call means File.Copy never meets an existing file.
            var copyDir = Path.Combine(Path.GetTempPath(), "PelnovoUpdater", Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.EnumerateFiles(installDir, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(copyDir, Path.GetRelativePath(installDir, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target);
            }

            // An argument list lets paths with spaces reach the copy intact. The current process
            // id tells the copy which process launched it.
            Process.Start(new ProcessStartInfo(Path.Combine(copyDir, "Pelnovo.exe"),
                ["--apply-update", zipPath, installDir, Environment.ProcessId.ToString()]) { WorkingDirectory = copyDir });
            return new(true, null);
        }
        catch (Exception ex)
        {
            // Any failure, whether in copying or in launching, becomes a prefixed message for the
            // user.
            return new(false, "无法启动更新程序：" + ex.Message);
        }
    }
}
