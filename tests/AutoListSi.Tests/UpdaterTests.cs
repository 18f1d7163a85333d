/*
 * Tests Updater against FakeBackend: parsing the manifest, check errors, version comparison,
 * download checks and package checks. Each test points the process-wide AUTOLISTSI_UPDATE_URL at
 * its own backend, so tests must run one after another. The last two tests run the built program
 * as a child process. They then poll the tool folder and the hidden .AutoListSi-* folders beside
 * it while the hand-off script replaces files. chattr stands in for a locked file, so these tests
 * need Linux and the right to set immutable flags.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using AutoListSi.Shell;

// AUTOLISTSI_UPDATE_URL 是进程级的，设置它的测试不能并行。
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoListSi.Tests;

public class UpdaterTests
{
    [Fact]
    public async Task CheckReadsRelease()
    {
        var zip = Zip("AutoListSi.exe", "new");
        using var backend = new FakeBackend().Answer("/api/app/latest", 200, Manifest("1.2.0", zip, "/p.zip"));
        UseBackend(backend.BaseUrl);
        var check = await Updater.CheckAsync();
        Assert.Null(check.Error);
        Assert.Equal(backend.BaseUrl, check.BaseUrl);
        var release = check.Release!;
        // The six release fields are compared as one tuple, so a single mismatch shows all the
        // values at once.
        Assert.Equal(("1.2.0", "说明", Convert.ToHexString(SHA256.HashData(zip)), zip.LongLength, "/p.zip", "2026-12-01"),
            (release.Version, release.Notes, release.Sha256, release.Size, release.DownloadUrl, release.ReleasedAt));
    }

    [Theory]
    [InlineData(500, "{}", "后端返回 500")]
    [InlineData(200, """{"code":404,"message":"X"}""", "X")]
    [InlineData(200, """{"code":200}""", "后端暂未发布升级包")]
    [InlineData(200, """{"code":200,"data":{"notes":"n"}}""", "版本清单内容不完整")]
    [InlineData(0, "", "连接后端失败")]
    public async Task CheckReportsErrors(int status, string body, string error)
    {
        using var backend = new FakeBackend().Answer("/api/app/latest", status, body);
        // Status 0 is never served. Instead the URL points at another freshly freed port, so the
        // connection is refused.
        UseBackend(status == 0 ? "http://127.0.0.1:" + FakeBackend.FreePort() : backend.BaseUrl);
        var check = await Updater.CheckAsync();
        Assert.Null(check.Release);
        // Only the prefix is checked, so messages may carry extra detail after it.
        Assert.StartsWith(error, check.Error);
    }

    [Theory]
    [InlineData("1.0.1", true)]
    [InlineData("1.1", true)]
    [InlineData("2.0.0-beta", true)]
    [InlineData("1.0.0", false)]
    [InlineData("0.9.9", false)]
    public void IsNewerComparesWithCurrentVersion(string latest, bool newer)
    {
        // Guards the assumption that every case is compared against 1.0.0.
        Assert.Equal("1.0.0", Updater.CurrentVersion);
        Assert.Equal(newer, Updater.IsNewer(latest));
    }

    [Fact]
    public async Task DownloadSavesCheckedPackage()
    {
        var zip = Zip("AutoListSi.exe", "new");
        // The download path has no leading slash but is served at /files/p.zip, so a relative
        // download path is resolved against the base URL.
        using var backend = new FakeBackend().Answer("/api/app/latest", 200, Manifest("2.0.0", zip, "files/p.zip")).Answer("/files/p.zip", 200, zip);
        UseBackend(backend.BaseUrl);
        var check = await Updater.CheckAsync();
        var progress = new LastProgress();
        var path = await Updater.DownloadAsync(check, check.Release!, progress, default);
        Assert.Equal(zip, File.ReadAllBytes(path));
        // The last progress report is expected to be exactly 1, a whole fraction that
        // ConsoleProgress prints as 100%.
        Assert.Equal(1, progress.Value);
    }

    [Theory]
    [InlineData(1L, null, "/p.zip", "升级包不完整")]
    [InlineData(0L, "00", "/p.zip", "升级包校验失败（sha256 不一致），已丢弃")]
    [InlineData(0L, null, null, "版本清单缺少下载地址")]
    public async Task DownloadRejectsBadPackage(long size, string? sha256, string? url, string error)
    {
        using var backend = new FakeBackend().Answer("/p.zip", 200, Zip("AutoListSi.exe", "new"));
        var release = new AppRelease { Version = "2.0.1", Size = size, Sha256 = sha256, DownloadUrl = url };
        var e = await Assert.ThrowsAsync<InvalidOperationException>(
            () => Updater.DownloadAsync(new UpdateCheckResult { BaseUrl = backend.BaseUrl }, release, new LastProgress(), default));
        Assert.StartsWith(error, e.Message);
        // A rejected package must not stay in the temp update folder under its version-based file
        // name.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "AutoListSi-update", "AutoListSi-2.0.1.zip")));
    }

    [Fact]
    public void ApplyRejectsPackageWithoutProgram()
    {
        var dir = Directory.CreateTempSubdirectory("autolistsi-").FullName;
        var zip = Path.Combine(dir, "p.zip");
        File.WriteAllBytes(zip, Zip("bin/app.dll", "x"));
        // The package holds no AutoListSi.exe at its root, and the tool folder does not even
        // exist; the content check alone must throw.
        var e = Assert.Throws<InvalidOperationException>(() => Updater.Apply(zip, Path.Combine(dir, "tool")));
        Assert.Equal("升级包内容不正确：缺少 AutoListSi.exe", e.Message);
    }

    [Fact]
    public async Task ProgramUpdatesToolDirAndRestarts()
    {
        var parent = Directory.CreateTempSubdirectory("autolistsi-").FullName;
        var tool = Path.Combine(parent, "tool");
        Directory.CreateDirectory(Path.Combine(tool, "node_modules"));
        Directory.CreateDirectory(Path.Combine(tool, "bin"));
        File.WriteAllText(Path.Combine(tool, "bin", "old.dll"), "old");
        File.WriteAllText(Path.Combine(tool, "AutoListSi.exe"), "old");
        // bin 被占用：脚本移走 AutoListSi.exe 后才放开，脚本要重试到它能移动为止。
        Lock(Path.Combine(tool, "bin"), true);
        // The child exits with code 0 once the script has the package; all replacement after that
        // is polled for.
        await RunProgram(tool, Zip("AutoListSi.exe", Starter, "bin/new.dll", "new"));
        // Waits up to 600 × 100 ms, or 60 s, for a backup folder beside the tool folder that
        // already holds the old AutoListSi.exe. That shows the script has started moving files.
        for (var i = 0; i < 600 && !Directory.GetDirectories(parent, ".AutoListSi-backup-*").Any(d => File.Exists(Path.Combine(d, "AutoListSi.exe"))); i++)
            await Task.Delay(100);
        // The extra second lets the script meet the locked bin folder at least once, so the test
        // exercises its retry.
        await Task.Delay(1000);
        Lock(Path.Combine(tool, "bin"), false);
        var started = Path.Combine(tool, "started.txt");
        // Waits up to 60 s for the restarted program's marker and for all work and backup folders
        // to disappear.
        for (var i = 0; i < 60 && !(File.Exists(started) && Directory.GetDirectories(parent, ".AutoListSi-*").Length == 0); i++)
            await Task.Delay(1000);
        Assert.Equal("--tool-dir " + tool, File.ReadAllText(started).Trim());
        // node_modules is not in the package and must survive the update.
        Assert.True(Directory.Exists(Path.Combine(tool, "node_modules")));
        // bin is replaced as a whole: old.dll is gone and only new.dll remains.
        Assert.Equal([Path.Combine(tool, "bin", "new.dll")], Directory.GetFileSystemEntries(Path.Combine(tool, "bin")));
        Assert.Empty(Directory.GetDirectories(parent, ".AutoListSi-*"));
    }

    [Fact]
    public async Task ScriptRollsBackWhenStagedItemCannotMove()
    {
        var parent = Directory.CreateTempSubdirectory("autolistsi-").FullName;
        var tool = Path.Combine(parent, "tool");
        Directory.CreateDirectory(Path.Combine(tool, "node_modules"));
        File.WriteAllText(Path.Combine(tool, "AutoListSi.exe"), "old");
        File.WriteAllText(Path.Combine(tool, "AutoListSi.exe.config"), "old");
        // By the time the child exits, exactly one staging folder must exist beside the tool
        // folder, as Single below requires.
        await RunProgram(tool, Zip("AutoListSi.exe", Starter, "bin/new.dll", "new"));
        // 暂存的 bin 移不动：此前放入的新文件撤回，从备份移回的旧文件保留。
        var bin = Path.Combine(Directory.GetDirectories(parent, ".AutoListSi-update-*").Single(), "bin");
        Lock(bin, true);
        for (var i = 0; i < 60 && Directory.GetDirectories(parent, ".AutoListSi-backup-*").Length == 0; i++)
            await Task.Delay(1000);
        // The assertions run right after unlocking, so the script must have given up and rolled
        // back within this wait.
        await Task.Delay(6000);
        Lock(bin, false);
        Assert.Equal("old", File.ReadAllText(Path.Combine(tool, "AutoListSi.exe")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(tool, "AutoListSi.exe.config")));
        Assert.True(Directory.Exists(Path.Combine(tool, "node_modules")));
        // No started.txt means the new program was never launched after the rollback.
        Assert.False(File.Exists(Path.Combine(tool, "started.txt")));
    }

    /// <summary>
    /// Stands in for the new AutoListSi.exe. The shell script writes its arguments to started.txt
    /// beside itself, so the test can see the restart and its arguments.
    /// </summary>
    const string Starter = "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/started.txt\"\n";

    /// 以子进程运行程序：从假后端取到 9.0.0 的升级包，交给脚本后正常退出。
    static async Task RunProgram(string tool, byte[] zip)
    {
        // Version 9.0.0 is newer than the 1.0.0 the tests assume, so the child always goes on to
        // download and Apply.
        using var backend = new FakeBackend().Answer("/api/app/latest", 200, Manifest("9.0.0", zip, "/p.zip")).Answer("/p.zip", 200, zip);
        // Runs the built program's assembly through dotnet, pointing it at the given tool folder.
        var psi = new ProcessStartInfo("dotnet") { ArgumentList = { typeof(Updater).Assembly.Location, "--tool-dir", tool } };
        // Set only in the child's environment, so this process's own variable is untouched.
        psi.Environment["AUTOLISTSI_UPDATE_URL"] = backend.BaseUrl;
        // The stubs folder goes first on the colon-separated Unix PATH, so commands looked up by
        // name are found there before system ones.
        psi.Environment["PATH"] = Path.Combine(RepoRoot(), "stubs") + ":" + psi.Environment["PATH"];
        using var child = Process.Start(psi)!;
        // If the child runs longer than one minute, the cancellation makes the wait throw and the
        // test fails.
        await child.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromMinutes(1)).Token);
        Assert.Equal(0, child.ExitCode);
    }

    /// Linux 上用不可变属性代替 Windows 的文件占用：加上后连 root 也不能移动它。
    static void Lock(string path, bool locked) => Process.Start("chattr", [locked ? "+i" : "-i", path]).WaitForExit();

    /// <summary>
    /// The variable is process-wide, which is why test parallelization is disabled for the
    /// assembly.
    /// </summary>
    static void UseBackend(string url) => Environment.SetEnvironmentVariable("AUTOLISTSI_UPDATE_URL", url);

    /// <summary>
    /// Builds the same JSON shape as the backend: code 200 plus data. The sha256 is uppercase hex
    /// from Convert.ToHexString, and the notes and date are fixed.
    /// </summary>
    static string Manifest(string version, byte[] zip, string downloadUrl) => JsonSerializer.Serialize(new
    {
        code = 200,
        data = new { version, notes = "说明", sha256 = Convert.ToHexString(SHA256.HashData(zip)), size = zip.LongLength, downloadUrl, releasedAt = "2026-12-01" },
    });

    /// 按“名称、内容”成对给出文件的 zip，条目权限为 755（升级包里的程序要能直接执行）。
    static byte[] Zip(params string[] namesAndTexts)
    {
        var ms = new MemoryStream();
        // The archive must be disposed before ToArray, because the zip's central directory is
        // written on dispose.
        using (var archive = new ZipArchive(ms, ZipArchiveMode.Create))
        {
            for (var i = 0; i < namesAndTexts.Length; i += 2)
            {
                var entry = archive.CreateEntry(namesAndTexts[i]);
                // Unix mode sits in the upper 16 bits: octal 100755 is a regular file with
                // rwxr-xr-x, decimal 33261, shifted left by 16.
                entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                using var writer = new StreamWriter(entry.Open());
                writer.Write(namesAndTexts[i + 1]);
            }
        }
        return ms.ToArray();
    }

    static string RepoRoot()
    {
        // Climbs from the test output folder to the first ancestor that contains stubs. If none
        // has one, GetDirectoryName returns null at the root and Path.Combine throws.
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    /// <summary>
    /// Keeps only the most recent value reported, which is all the download test checks.
    /// </summary>
    sealed class LastProgress : IProgress<double>
    {
        public double Value;
        public void Report(double value) => Value = value;
    }
}
