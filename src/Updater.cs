/*
 * Checks a backend for the newest release, downloads its zip with progress and verifies it, then
 * swaps the program files in place. The expected order is CheckAsync, IsNewer on the returned
 * version, DownloadAsync with that same check result, then Apply, after which the caller has to
 * exit. DownloadAsync reuses the base URL and token carried in the check result. Apply extracts
 * into a staging folder beside the tool folder and starts a hidden PowerShell script. That script
 * waits for this process to end, moves the listed items into a backup, puts the new ones in place,
 * restarts the program and then deletes its temporary folders.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AutoListSi.Shell;

/// 自动升级：版本信息从后端读取（/api/app/latest）。
/// 升级包是独立 zip，只含程序文件：下载 → sha256 校验 → 暂存 → 退出 → 外部脚本把暂存目录在旧目录旁替换(旧目录更名备份) → 重新启动 → 成功后删备份。
internal static class Updater
{
    /// <summary>
    /// One shared client with no overall timeout, so a long download is never cut off by the
    /// default 100-second limit; only the cancellation token can stop a request.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    const string UpdateBaseUrl = "https://updateserver.example";

    /// 当前运行版本：取自 AssemblyInformationalVersion（去掉 + 之后的部分）。
    public static string CurrentVersion { get; } = ReadCurrentVersion();

    /// <summary>
    /// Drops build metadata, so "1.4.2+abc" becomes "1.4.2"; without the attribute it reports
    /// "0.0.0", so any release with a nonzero part counts as newer.
    /// </summary>
    static string ReadCurrentVersion()
    {
        var info = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? "0.0.0";
        var plus = info.IndexOf('+');
        return plus < 0 ? info : info.Substring(0, plus);
    }

    /// 查询最新版本。
    public static async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        // The environment value replaces the base URL verbatim, so a trailing slash there yields a
        // double slash before "api".
        var baseUrl = Environment.GetEnvironmentVariable("AUTOLISTSI_UPDATE_URL") ?? UpdateBaseUrl;
        var token = string.Empty;
        using var req = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/app/latest");
        // The token travels in the result so that DownloadAsync sends the same Authorization
        // header.
        if (!string.IsNullOrWhiteSpace(token)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        // Cancellation is rethrown, but every other exception becomes an Error result, so callers
        // test Error rather than catching.
        try
        {
            using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode)
                return new UpdateCheckResult { BaseUrl = baseUrl, Token = token, Error = $"后端返回 {(int)resp.StatusCode}" };
            using var stream = await resp.Content.ReadAsStreamAsync(ct);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
            var root = doc.RootElement;
            // The envelope check only rejects a numeric code other than 200; a response with no
            // code field is accepted.
            if (root.TryGetProperty("code", out var codeEl) && codeEl.ValueKind == JsonValueKind.Number && codeEl.GetInt32() != 200)
            {
                var msg = Str(root, "message");
                return new UpdateCheckResult { BaseUrl = baseUrl, Token = token, Error = msg ?? "暂无发布版本" };
            }
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                return new UpdateCheckResult { BaseUrl = baseUrl, Token = token, Error = "后端暂未发布升级包" };
            var version = Str(data, "version");
            if (string.IsNullOrWhiteSpace(version))
                return new UpdateCheckResult { BaseUrl = baseUrl, Token = token, Error = "版本清单内容不完整" };
            // A missing size becomes 0 and a missing sha256 becomes null, and both values disable
            // the matching check in DownloadAsync.
            return new UpdateCheckResult
            {
                BaseUrl = baseUrl,
                Token = token,
                Release = new AppRelease
                {
                    Version = version,
                    Notes = Str(data, "notes"),
                    Sha256 = Str(data, "sha256"),
                    Size = data.TryGetProperty("size", out var sizeEl) && sizeEl.ValueKind == JsonValueKind.Number ? sizeEl.GetInt64() : 0,
                    DownloadUrl = Str(data, "downloadUrl"),
                    ReleasedAt = Str(data, "releasedAt"),
                },
            };
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { return new UpdateCheckResult { BaseUrl = baseUrl, Token = token, Error = "连接后端失败：" + e.Message }; }
    }

    /// 远端版本是否比当前运行版本新。
    public static bool IsNewer(string latest)
        => Compare(latest, CurrentVersion) > 0;

    /// <summary>
    /// Only the first three numeric parts are compared, and the result is -1, 0 or 1.
    /// </summary>
    static int Compare(string a, string b)
    {
        var pa = VersionParts(a);
        var pb = VersionParts(b);
        for (var i = 0; i < 3; i++)
        {
            var cmp = pa[i] - pb[i];
            if (cmp != 0) return cmp > 0 ? 1 : -1;
        }
        return 0;
    }

    /// <summary>
    /// Parsing stops at the first non-numeric piece and pads with zeros: "1.2-beta.3" splits into
    /// 1, 2, "beta" and gives [1,2,0], so "1.2.0-beta" compares equal to "1.2.0".
    /// </summary>
    static int[] VersionParts(string version)
    {
        var parts = new List<int>();
        foreach (var piece in version.Split('.', '-', '+'))
        {
            if (!int.TryParse(piece, out var n)) break;
            parts.Add(n);
            if (parts.Count == 3) break;
        }
        while (parts.Count < 3) parts.Add(0);
        return parts.ToArray();
    }

    /// 下载升级包到临时目录，流式写并按 0-1 报告进度；下载后校验字节数与 sha256。返回 zip 路径。
    public static async Task<string> DownloadAsync(UpdateCheckResult check, AppRelease release, IProgress<double> progress, CancellationToken ct)
    {
        var downloadUrl = release.DownloadUrl;
        if (string.IsNullOrWhiteSpace(downloadUrl))
            throw new InvalidOperationException("版本清单缺少下载地址");
        // Anything starting with "http" in any case is treated as absolute; "files/a.zip" becomes
        // base + "/files/a.zip".
        var url = downloadUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? downloadUrl
            : check.BaseUrl + (downloadUrl.StartsWith('/') ? downloadUrl : "/" + downloadUrl);
        var dir = Path.Combine(Path.GetTempPath(), "AutoListSi-update");
        Directory.CreateDirectory(dir);
        var zipPath = Path.Combine(dir, $"AutoListSi-{release.Version}.zip");
        if (File.Exists(zipPath)) File.Delete(zipPath);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (!string.IsNullOrWhiteSpace(check.Token)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + check.Token);
        using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException($"下载升级包失败：后端返回 {(int)resp.StatusCode}");
        // Content-Length wins over the manifest size; when both are 0, progress reports -1 to mean
        // the total is unknown.
        var total = resp.Content.Headers.ContentLength ?? release.Size;
        var buffer = new byte[81920];
        long received = 0;
        using (var src = await resp.Content.ReadAsStreamAsync(ct))
        using (var dst = File.Create(zipPath))
        {
            int n;
            while ((n = await src.ReadAsync(buffer, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                received += n;
                // For example, 40960 of 81920 bytes reports 0.5.
                progress?.Report(total > 0 ? (double)received / total : -1);
            }
        }
        // 下载后校验。
        if (release.Size > 0 && received != release.Size)
        {
            File.Delete(zipPath);
            throw new InvalidOperationException($"升级包不完整：应为 {release.Size} 字节，实际 {received} 字节");
        }
        if (!string.IsNullOrWhiteSpace(release.Sha256))
        {
            string hash;
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(zipPath))
                hash = Convert.ToHexString(await sha.ComputeHashAsync(fs, ct));
            // ToHexString produces uppercase, so the comparison ignores case and trims the
            // manifest value.
            if (!string.Equals(hash, release.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(zipPath);
                throw new InvalidOperationException("升级包校验失败（sha256 不一致），已丢弃");
            }
        }
        progress?.Report(1);
        return zipPath;
    }

    /// 应用升级：把 zip 解到旧目录旁的暂存目录，写一个外部脚本——等主程序退出后把旧目录更名备份、
    /// 暂存目录就位、重新启动；启动成功后脚本删除备份。脚本执行中主程序必须正常退出（关窗口）。
    public static void Apply(string zipPath, string toolDir)
    {
        // A root path such as "C:\" has no parent, so it is rejected before anything is written.
        var parent = Path.GetDirectoryName(toolDir);
        if (string.IsNullOrEmpty(parent)) throw new InvalidOperationException("工具目录路径异常：" + toolDir);
        // One second-resolution timestamp names the stage folder, the backup folder and the
        // script, tying all three to this run.
        var tag = DateTime.Now.ToString("yyyyMMddHHmmss");
        var stage = Path.Combine(parent, ".AutoListSi-update-" + tag);
        var backup = Path.Combine(parent, ".AutoListSi-backup-" + tag);
        if (Directory.Exists(stage)) Directory.Delete(stage, true);
        Directory.CreateDirectory(stage);
        // The stage folder is freshly created, so extraction never hits existing files; the
        // package must contain the executable at its top level.
        ZipFile.ExtractToDirectory(zipPath, stage);
        if (!File.Exists(Path.Combine(stage, "AutoListSi.exe")))
            throw new InvalidOperationException("升级包内容不正确：缺少 AutoListSi.exe");
        var script = Path.Combine(Path.GetTempPath(), "autolistsi-update-" + tag + ".ps1");
        // UTF-8 with a BOM lets Windows PowerShell read non-ASCII paths in the script correctly.
        File.WriteAllText(script, BuildScript(toolDir, stage, backup, script), new UTF8Encoding(true));
        var psi = new ProcessStartInfo("powershell.exe")
        {
            Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\"",
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // The process is neither awaited nor checked; the script waits at most 120 seconds for
        // this process to exit and then proceeds anyway.
        Process.Start(psi);
    }

    /// <summary>
    /// The script works on a fixed item list. Each item is moved to the backup with up to 40 tries
    /// 500 ms apart, about 20 seconds. If any move fails, the items already moved are returned and
    /// the script exits. Otherwise each item comes from the stage folder when the package has it,
    /// else from the backup, so node_modules and runtimes survive. Package entries outside the list
    /// are dropped when the stage folder is removed.
    /// </summary>
    static string BuildScript(string toolDir, string stage, string backup, string script)
    {
        // The process id is embedded so the script can poll for this exact process.
        var pid = Environment.ProcessId;
        // With $$ quoting, single braces stay literal PowerShell and double braces interpolate.
        // Errors are silenced throughout. The new instance gets --tool-dir, and after a fixed
        // 3-second wait the backup, stage folder and script itself are removed.
        return $$"""
$ErrorActionPreference = 'SilentlyContinue'
$shellPid = {{pid}}
$tool = {{PsQuote(toolDir)}}
$stage = {{PsQuote(stage)}}
$backup = {{PsQuote(backup)}}
$script = {{PsQuote(script)}}

# 等主程序退出（升级包刚下完，子进程 node 也已被主程序结束）
$deadline = (Get-Date).AddSeconds(120)
while ((Get-Date) -lt $deadline) {
    if (-not (Get-Process -Id $shellPid -ErrorAction SilentlyContinue)) { break }
    Start-Sleep -Milliseconds 500
}
Start-Sleep -Seconds 2

if (Test-Path -LiteralPath $backup) { Remove-Item -LiteralPath $backup -Recurse -Force }

# 升级包只含程序文件（exe/bin/dist），node_modules 与 runtimes 保留在客户端：
# 逐项移入备份目录，再放入升级包内的新文件，包内没有的项从备份移回。
$items = @('AutoListSi.exe', 'AutoListSi.exe.config', 'bin', 'dist', 'package.json', 'node_modules', 'runtimes')
New-Item -ItemType Directory -Path $backup -Force | Out-Null

$moved = @()
$failed = $false
foreach ($item in $items) {
    $src = Join-Path $tool $item
    if (-not (Test-Path -LiteralPath $src)) { continue }
    $ok = $false
    for ($i = 0; $i -lt 40; $i++) {
        try {
            Move-Item -LiteralPath $src -Destination (Join-Path $backup $item) -Force -ErrorAction Stop
            $ok = $true
            break
        } catch {
            Start-Sleep -Milliseconds 500
        }
    }
    if ($ok) { $moved += $item } else { $failed = $true; break }
}

if ($failed) {
    foreach ($item in $moved) {
        try { Move-Item -LiteralPath (Join-Path $backup $item) -Destination (Join-Path $tool $item) -Force } catch { }
    }
    exit 1
}

$replaced = $false
try {
    foreach ($item in $items) {
        $from = Join-Path $stage $item
        if (Test-Path -LiteralPath $from) {
            Move-Item -LiteralPath $from -Destination (Join-Path $tool $item) -Force -ErrorAction Stop
        } elseif (Test-Path -LiteralPath (Join-Path $backup $item)) {
            Move-Item -LiteralPath (Join-Path $backup $item) -Destination (Join-Path $tool $item) -Force -ErrorAction Stop
        }
    }
    $replaced = $true
} catch {
    # 替换失败时回滚，避免工具目录丢失；已从备份移回的项不删
    foreach ($item in $items) {
        try { if ((Test-Path -LiteralPath (Join-Path $tool $item)) -and ($moved -notcontains $item -or (Test-Path -LiteralPath (Join-Path $backup $item)))) { Remove-Item -LiteralPath (Join-Path $tool $item) -Recurse -Force } } catch { }
        try { if (Test-Path -LiteralPath (Join-Path $backup $item)) { Move-Item -LiteralPath (Join-Path $backup $item) -Destination (Join-Path $tool $item) -Force } } catch { }
    }
}

if (-not $replaced) { exit 1 }

Start-Sleep -Seconds 1
Start-Process -FilePath (Join-Path $tool 'AutoListSi.exe') -ArgumentList '--tool-dir', $tool -WorkingDirectory $tool

Start-Sleep -Seconds 3
Remove-Item -LiteralPath $backup -Recurse -Force
Remove-Item -LiteralPath $stage -Recurse -Force
Remove-Item -LiteralPath $script -Force
""";
    }

    /// <summary>
    /// Produces a single-quoted PowerShell literal with embedded apostrophes doubled: a'b becomes
    /// 'a''b'.
    /// </summary>
    static string PsQuote(string value) => "'" + value.Replace("'", "''") + "'";

    /// <summary>
    /// A property that is missing or not a string yields null, so a numeric version such as 2
    /// produces the incomplete-manifest error.
    /// </summary>
    static string? Str(JsonElement element, string name)
        => element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
