/*
 * Types for the update-mode install: the command-line options, the progress and outcome records,
 * and the package manifest that lists the files to check.
 */
namespace A;

/// <summary>升级参数：<c>--apply-update &lt;zip&gt; &lt;installDir&gt; &lt;pid&gt;</c>。</summary>
public sealed record ApplyOptions(string PackagePath, string InstallDir, int ParentPid);

/// <summary>升级进度；Percent 为 0..1 的比例。</summary>
public sealed record ApplyProgress(string Stage, double Percent);

/// <summary>升级结果；失败时 Message 是给用户看的原因。</summary>
public sealed record ApplyResult(bool Success, string Message, string? Version, string? BackupDirectory)
{
    /// <summary>
    /// A failure carries no version and no backup folder.
    /// </summary>
    public static ApplyResult Failed(string message) => new(false, message, null, null);

    /// <summary>
    /// A success pairs a fixed completion message with the installed version and the backup folder.
    /// </summary>
    public static ApplyResult Succeeded(string version, string backupDirectory) => new(true, "更新完成", version, backupDirectory);
}

/// <summary>更新包内的清单 update-manifest.json。</summary>
public sealed class PackageManifest
{
    public string Version { get; set; } = string.Empty;

    public List<ManifestFile> Files { get; set; } = [];
}

/// <summary>清单中的一个文件：相对路径、长度（0 为不校验）与 SHA-256（十六进制）。</summary>
public sealed class ManifestFile
{
    public string Path { get; set; } = string.Empty;

    public long Size { get; set; }

    public string Sha256 { get; set; } = string.Empty;
}
