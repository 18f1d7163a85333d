/*
 * Runs one update pass from the command line. It asks the backend for the latest release and exits
 * with 0 when that release is not newer. Otherwise it downloads the package with console progress
 * and hands it to Updater.Apply; the files are replaced only after this process exits. It exits
 * with 1 when the check fails, or when the download or Apply throws InvalidOperationException.
 */
namespace AutoListSi.Shell;

/// 程序入口：检查升级，有新版本就下载、校验并交给外部脚本替换，随后正常退出。
internal static class Program
{
    static async Task<int> Main(string[] args)
    {
        var at = Array.IndexOf(args, "--tool-dir");
        // Uses the value after --tool-dir when one follows it, and the program's own folder
        // otherwise. The path is made absolute and any trailing separator is removed.
        var toolDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(at >= 0 && at + 1 < args.Length ? args[at + 1] : AppContext.BaseDirectory));
        Console.WriteLine("当前版本：" + Updater.CurrentVersion);
        var check = await Updater.CheckAsync();
        if (check.Release is not { } release)
        {
            Console.WriteLine(check.Error);
            return 1;
        }
        if (!Updater.IsNewer(release.Version))
        {
            Console.WriteLine("已是最新版本");
            return 0;
        }
        Console.WriteLine($"发现新版本：{release.Version}（{release.ReleasedAt}）\n{release.Notes}");
        try
        {
            var zipPath = await Updater.DownloadAsync(check, release, new ConsoleProgress(), CancellationToken.None);
            Console.WriteLine();
            Updater.Apply(zipPath, toolDir);
            Console.WriteLine("升级包已就绪，程序退出后完成替换并重新启动");
            return 0;
        }
        catch (InvalidOperationException e)
        {
            Console.WriteLine();
            Console.WriteLine(e.Message);
            return 1;
        }
    }

    /// 在同一行刷新下载进度；总大小未知时只提示正在下载。
    sealed class ConsoleProgress : IProgress<double>
    {
        /// <summary>
        /// A negative value means the total size is unknown. The leading \r overwrites the same
        /// console line, and the 0% format scales the fraction, so 0.5 prints 50%.
        /// </summary>
        public void Report(double value) => Console.Write(value < 0 ? "\r正在下载…" : $"\r下载进度：{value:0%}");
    }
}
