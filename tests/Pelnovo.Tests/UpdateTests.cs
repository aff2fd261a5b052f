/*
 * Tests the update installer on temporary install folders and zip packages built here, and the
 * update service against the fixture server's update folder. MakeInstall creates a known starting
 * state, MakePackage writes the entries and, optionally, a manifest with each file's size and
 * SHA-256 hash, and Options wraps both paths. The tests check a successful install: replacement,
 * backup, a new inventory and removal of dropped files. They also check that refused packages
 * leave the folder exactly as it was.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using A;
using App.Updates;

namespace Pelnovo.Tests;

[Collection("StoreServer")]
public class UpdateTests(StoreServerFixture server)
{
    /// <summary>An install folder with an old app.dll, a file the last update listed and a user file.</summary>
    private static string MakeInstall()
    {
        var dir = Directory.CreateTempSubdirectory("pelnovo-install-").FullName;
        File.WriteAllText(Path.Combine(dir, "app.dll"), "old");
        File.WriteAllText(Path.Combine(dir, "gone.dll"), "old");
        File.WriteAllText(Path.Combine(dir, "user.txt"), "mine");
        // The inventory lists the files the previous install placed, one path per line. user.txt
        // is left out, so the installer must not touch it.
        File.WriteAllLines(Path.Combine(dir, ".pelnovo-files.json"), ["app.dll", "gone.dll"]);
        return dir;
    }

    /// <summary>A package zip with the given files; the manifest lists them with size and SHA-256 unless told otherwise.</summary>
    private static string MakePackage(Dictionary<string, string> files, bool withManifest = true, string? sha = null)
    {
        // A random name keeps packages from different tests apart in the shared temp folder.
        var path = Path.Combine(Path.GetTempPath(), $"pelnovo-pkg-{Guid.NewGuid():N}.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Add(string name, string text)
        {
            // Each entry's writer is disposed before the next CreateEntry, because a zip in Create
            // mode allows only one open entry stream at a time.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(text);
        }
        foreach (var (name, text) in files) Add(name, text);
        if (withManifest)
        {
            Add("update-manifest.json", JsonSerializer.Serialize(new
            {
                version = "2.0.0",
                files = files.Where(f => !f.Key.StartsWith("..")).Select(f => new
                {
                    path = f.Key,
                    size = Encoding.UTF8.GetByteCount(f.Value),
                    sha256 = sha ?? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(f.Value))),
                }),
            }));
        }
        return path;
    }

    /// <summary>
    /// int.MaxValue is passed as the parent process id.
    /// </summary>
    private static ApplyOptions Options(string package, string install) => new(package, install, int.MaxValue);

    [Fact]
    public async Task RunUpdate_ReplacesBacksUpWritesInventoryAndRemovesDroppedFiles()
    {
        var install = MakeInstall();
        var package = MakePackage(new() { ["app.dll"] = "new", ["sub/extra.dll"] = "extra" });

        var result = await UpdateInstaller.RunUpdateAsync(Options(package, install));

        Assert.True(result.Success, result.Message);
        Assert.Equal("2.0.0", result.Version);
        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "app.dll")));
        Assert.Equal("extra", File.ReadAllText(Path.Combine(install, "sub/extra.dll")));
        // gone.dll was in the old inventory but is not in the package, so it is removed. user.txt
        // was never listed, so it stays.
        Assert.False(File.Exists(Path.Combine(install, "gone.dll")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(install, "user.txt")));
        // The rewritten inventory lists exactly the package files, with forward slashes, in
        // manifest order.
        Assert.Equal(["app.dll", "sub/extra.dll"], File.ReadAllLines(Path.Combine(install, ".pelnovo-files.json")));
        // The backup keeps the old copies of both the replaced file and the removed one. The test
        // deletes it afterwards.
        Assert.Equal("old", File.ReadAllText(Path.Combine(result.BackupDirectory!, "app.dll")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(result.BackupDirectory!, "gone.dll")));
        Directory.Delete(result.BackupDirectory!, true);
    }

    [Fact]
    public async Task RunUpdate_RefusesWrongHashMissingManifestAndEscapingEntry()
    {
        (string Package, string Reason)[] cases =
        [
            (MakePackage(new() { ["app.dll"] = "new" }, sha: new string('0', 64)), "校验失败"),
            (MakePackage(new() { ["app.dll"] = "new" }, withManifest: false), "缺少清单"),
            (MakePackage(new() { ["app.dll"] = "new", ["../escaped.dll"] = "x" }), "越界"),
        ];
        foreach (var (package, reason) in cases)
        {
            var install = MakeInstall();
            var result = await UpdateInstaller.RunUpdateAsync(Options(package, install));

            Assert.False(result.Success);
            Assert.Contains(reason, result.Message);
            Assert.Equal("old", File.ReadAllText(Path.Combine(install, "app.dll")));
            Assert.True(File.Exists(Path.Combine(install, "gone.dll")));
            // Four files means app.dll, gone.dll, user.txt and the inventory: nothing was added to
            // the install root.
            Assert.Equal(4, Directory.GetFiles(install).Length);
        }
    }

    [Fact]
    public void TryParseUpdateArgs_ReadsPackageInstallDirAndPid()
    {
        Assert.True(UpdateInstaller.TryParseUpdateArgs(["--apply-update", "p.zip", "inst", "42"], out var options));
        // Relative paths are made absolute against the current directory, and the last argument is
        // parsed as the parent process id.
        Assert.Equal((Path.GetFullPath("p.zip"), Path.GetFullPath("inst"), 42), (options!.PackagePath, options.InstallDir, options.ParentPid));
        // A process id that is not a number makes parsing fail.
        Assert.False(UpdateInstaller.TryParseUpdateArgs(["--apply-update", "p.zip", "inst", "x"], out _));
    }

    [Fact]
    public async Task Check_ComparesTheFeedWithTheProgramVersion_AndDownloadReportsProgress()
    {
        var v = Assembly.GetEntryAssembly()!.GetName().Version!;
        var record = Path.Combine(server.UpdatesDir, "latest.json");

        // The feed's latest version equals the program's major.minor.build, so no update is
        // offered, and CurrentVersion is reported with three parts.
        File.WriteAllText(record, $$"""{"latest":"{{v.Major}}.{{v.Minor}}.{{v.Build}}","notes":"same"}""");
        var same = await new UpdateService().CheckAsync();
        Assert.True(same.Success && !same.HasUpdate, same.Error);
        Assert.Equal($"{v.Major}.{v.Minor}.{v.Build}", same.CurrentVersion);

        // Raising the major version by one makes the same feed report an update, with its notes.
        File.WriteAllText(record, $$"""{"latest":"{{v.Major + 1}}.0.0","notes":"新功能"}""");
        var newer = await new UpdateService().CheckAsync();
        Assert.True(newer.HasUpdate);
        Assert.Equal(("新功能", $"{v.Major + 1}.0.0"), (newer.Manifest!.Notes, newer.Manifest.Latest));

        // 300,000 random bytes make the download large enough for several progress reports, and
        // the random content makes a byte-for-byte comparison meaningful.
        var bytes = RandomNumberGenerator.GetBytes(300_000);
        File.WriteAllBytes(Path.Combine(server.UpdatesDir, "package.zip"), bytes);
        var seen = new Reports();
        var download = await new UpdateService().DownloadAsync(newer.Manifest, seen);
        Assert.True(download.Success, download.Error);
        Assert.Equal(bytes, File.ReadAllBytes(download.FilePath!));
        Assert.Equal(1, seen.Values[^1]);
        // There must be more than one report, each in (0, 1], and the last must be exactly 1.
        Assert.True(seen.Values.Count > 1 && seen.Values.All(p => p is > 0 and <= 1));
        File.Delete(download.FilePath!);
    }

    /// <summary>
    /// Report runs synchronously on the caller's thread, so all values are in the list by the time
    /// DownloadAsync returns. Progress&lt;T&gt; would post its callbacks instead.
    /// </summary>
    private sealed class Reports : IProgress<double>
    {
        public List<double> Values { get; } = [];

        public void Report(double value) => Values.Add(value);
    }
}
