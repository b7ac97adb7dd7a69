/*
 * One executable plays three roles, chosen by its arguments. Started with --package and --pid, it
 * copies its own folder into a fresh worker directory, launches that copy with --worker naming the
 * install folder and --broker naming itself, and exits. The worker waits for the broker to exit
 * and runs Update behind a progress window. It then starts the updater in the install folder with
 * --cleanup, so the worker directory is deleted once the worker exits. Update verifies and stages
 * the new folder, and UpdateFiles.Activate swaps the folders using callbacks defined here.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Security.Principal;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using SmeErp.Core.Maintenance;

namespace SmeErp.Updater;

public static class Program
{
    /// <summary>
    /// Set by BuildWindow and written only through Status on the UI dispatcher.
    /// </summary>
    private static TextBlock? _status;
    private static ProgressBar? _bar;
    private static string _log = Path.Combine(Path.GetTempPath(), "SmeErp-updater.log");
    // 用于确认启动的是新版而非旧进程残留。
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetProp(IntPtr hwnd, string name);
    [STAThread]
    public static int Main(string[] args)
    {
        var opts = Parse(args);
        var self = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        // Cleanup role: the worker cannot delete the folder it runs from. This process therefore
        // waits for the worker's pid, then removes the folder only if it is a worker directory of
        // this install.
        if (opts.TryGetValue("cleanup", out var cleanup))
        {
            if (!WorkerPath(self, cleanup) || !int.TryParse(opts.GetValueOrDefault("wait"), out var waiting)) return 2;
            try { WaitFor(waiting); if (Directory.Exists(cleanup)) Directory.Delete(cleanup, true); }
            catch (Exception ex) { Log("清理更新工作目录：" + ex.Message); }
            return 0;
        }
        if (!opts.TryGetValue("package", out var package) || !int.TryParse(opts.GetValueOrDefault("pid"), out var pid))
        {
            MessageBox.Show("更新程序需要由主程序启动。", "货账达更新", MessageBoxButton.OK, MessageBoxImage.Information);
            return 2;
        }
        if (!opts.TryGetValue("worker", out var target))
        {
            try
            {
                if (!File.Exists(Path.Combine(self, "SmeErp.exe"))) throw new IOException("找不到安装目录中的主程序。");
                // The path is the prefix plus 32 hex digits, for example "<install>.update-"
                // followed by the GUID when elevated.
                var prefix = WorkerPrefix(self);
                var work = prefix + Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(work);
                CopyDir(self, work);
                var start = new ProcessStartInfo(Path.Combine(work, "SmeErp.Updater.exe")) { UseShellExecute = false, WorkingDirectory = work };
                foreach (var a in new[] { "--pid", pid.ToString(), "--package", Path.GetFullPath(package), "--worker", self, "--broker", Environment.ProcessId.ToString() })
                    start.ArgumentList.Add(a);
                Process.Start(start);
                return 0;
            }
            catch (Exception ex) { Log(ex.ToString()); MessageBox.Show("更新准备失败：" + ex.Message, "货账达更新"); return 1; }
        }
        // Worker role: this process's own folder must be a worker directory derived from the
        // install folder it was given.
        if (!WorkerPath(target, self) || !int.TryParse(opts.GetValueOrDefault("broker"), out var parent)) return 2;
        WaitFor(parent);
        var restart = Path.Combine(target, "SmeErp.exe");
        var code = RunWindow(() => Update(pid, package, target, restart));
        try
        {
            var cleanupStart = new ProcessStartInfo(Path.Combine(target, "SmeErp.Updater.exe")) { UseShellExecute = false, WorkingDirectory = target };
            foreach (var a in new[] { "--cleanup", self, "--wait", Environment.ProcessId.ToString() })
                cleanupStart.ArgumentList.Add(a);
            Process.Start(cleanupStart);
        }
        catch (Exception ex) { Log("无法安排清理：" + ex.Message); }
        return code;
    }
    /// <summary>
    /// Broker, worker and cleanup processes all derive the prefix from the install folder. They
    /// must share one elevation state for their paths to match.
    /// </summary>
    private static string WorkerPrefix(string target) => IsElevated()
        ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(target)) + ".update-"
        : Path.Combine(Path.GetTempPath(), "HuoZhangDa-update-");
    /// <summary>
    /// Accepts only the prefix followed by exactly a 32-digit "N" GUID, naming an existing
    /// directory that is not a reparse point. "&lt;prefix&gt;old" or a junction is refused, and
    /// this gate guards the recursive delete in cleanup.
    /// </summary>
    private static bool WorkerPath(string target, string candidate)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate));
        var prefix = WorkerPrefix(target);
        return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
            Guid.TryParseExact(full[prefix.Length..], "N", out _) &&
            Directory.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) == 0;
    }
    /// <summary>
    /// A pid with no running process makes GetProcessById throw ArgumentException, which is treated
    /// as already exited. A process still alive after 60 seconds raises IOException.
    /// </summary>
    private static void WaitFor(int pid)
    {
        try { using var p = Process.GetProcessById(pid); if (!p.WaitForExit(60000)) throw new IOException("程序在 60 秒内未退出。"); }
        catch (ArgumentException) { }
    }
    /// <summary>
    /// Returns 0 on success or 1 after failure. The backup, staging and failed folders share one
    /// token and sit beside the install folder.
    /// </summary>
    private static int Update(int pid, string package, string target, string restart)
    {
        var token = Guid.NewGuid().ToString("N");
        // TrimEnd keeps "C:\App\" from producing a path inside the folder; it becomes
        // "C:\App.prev-" plus the token.
        var backupPath = target.TrimEnd('\\') + ".prev-" + token;
        var staging = target.TrimEnd('\\') + ".next-" + token;
        var failed = target.TrimEnd('\\') + ".failed-" + token;
        var started = DateTime.UtcNow;
        try
        {
            Log("开始升级：" + package + " → " + target);
            Status("等待主程序退出…", 0.05);
            if (pid > 0) WaitFor(pid);
            Status("校验并解压升级包…", 0.30);
            var temp = Path.Combine(AppContext.BaseDirectory, "staging");
            Directory.CreateDirectory(temp);
            ReleaseInfo info;
            // CreateNew fails if the file already exists. DeleteOnClose removes this verified copy
            // of program.zip when the block ends.
            using (var payload = new FileStream(Path.Combine(temp, "verified-payload.tmp"), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose))
            {
                info = UpdatePackage.Verify(package, null, payload);
                var installedVersion = System.Reflection.AssemblyName.GetAssemblyName(Path.Combine(target, "SmeErp.dll")).Version ?? throw new InvalidDataException("无法读取已安装版本。");
                UpdatePackage.CheckCompatibility(info, new Version(installedVersion.ToString(3)), 5);
                payload.Position = 0;
                ZipFile.ExtractToDirectory(payload, temp);
            }
            // The first folder holding SmeErp.exe at any depth becomes the new program root, so
            // program.zip may wrap it in a subfolder.
            var root = FindRoot(temp);
            if (root is null) throw new Exception("升级包中没有 SmeErp.exe");
            Status("保留当前版本…", 0.55);
            CopyDir(root, staging);
            if (!File.Exists(Path.Combine(staging, "SmeErp.dll")) || !File.Exists(Path.Combine(staging, "SmeErp.Updater.exe"))) throw new InvalidDataException("程序包不完整。");
            var candidateVersion = System.Reflection.AssemblyName.GetAssemblyName(Path.Combine(staging, "SmeErp.dll")).Version;
            // Both sides are compared as System.Version, so the manifest version needs three
            // parts: "2.5" does not equal a file version cut to 2.5.0.
            if (candidateVersion is null || Version.Parse(info.Version) != Version.Parse(candidateVersion.ToString(3))) throw new InvalidDataException("程序文件版本与签名清单不一致。");
            // Uninstaller files named like unins000.exe, .dat or .msg are carried into the new
            // folder; unins.exe or unins0001.exe are not.
            foreach (var uninstaller in Directory.EnumerateFiles(target, "unins*"))
                if (System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(uninstaller), @"^unins\d{3}\.(exe|dat|msg)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    File.Copy(uninstaller, Path.Combine(staging, Path.GetFileName(uninstaller)));
            // The probe holds this run's token and is deleted from the install folder only after
            // the ready signal arrives.
            File.WriteAllText(Path.Combine(staging, ".update-probe"), token);
            Status("替换程序文件…", 0.70);
            // started is reset right before launch. If the start or the 90-second ready wait
            // fails, the stop callback kills only instances launched since then, before Activate
            // moves the folders back.
            UpdateFiles.Activate(target, staging, backupPath, failed, () => { Status("等待新版本完成初始化…", 0.95); if (restart is null || !File.Exists(restart)) throw new IOException("未找到新版本主程序。"); started = DateTime.UtcNow; StartApp(restart); WaitReady(restart, token, started); File.Delete(Path.Combine(target, ".update-probe")); }, () => { if (restart is not null) StopCandidate(restart, started); });
            Log("升级成功");
            Status("升级完成", 1);
            return 0;
        }
        catch (Exception ex)
        {
            Log("升级失败：" + ex);
            Status("升级失败，正在恢复原版本…", 0.5);
            try
            {
                // UpdateFiles.Activate 已在失败路径完整恢复原目录。
                // 不得再移动 backup，否则会把用户刚恢复的版本重新标记为 failed。
                if (Directory.Exists(backupPath)) throw new IOException("原版本已完整保存在 " + backupPath + "，请检查文件占用后恢复。");
                // DateTime.MinValue matches any start time, so the original app is restarted only
                // when no copy from that path is running.
                if (restart is not null && File.Exists(restart))
                {
                    var running = Running(restart, DateTime.MinValue).ToList();
                    running.ForEach(p => p.Dispose());
                    if (running.Count == 0) StartApp(restart);
                }
                Status("已恢复原版本。失败原因已记录到 " + _log, 1);
            }
            catch (Exception post) { Log("回退失败：" + post); Status("回退失败，请从 " + backupPath + " 手工恢复程序目录。", 1); }
            return 1;
        }
    }
    private static void StartApp(string exe)
    {
        if (IsElevated())
        {
            // 经资源管理器以普通用户身份启动主程序，避免将更新期间的管理员令牌继承到日常程序。
            try
            {
                var explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
                Process.Start(new ProcessStartInfo(explorer)
                {
                    ArgumentList = { exe },
                    UseShellExecute = false
                });
            }
            catch (Exception ex)
            {
                Log("经资源管理器启动失败，改为直接启动：" + ex.Message);
                // If Explorer cannot be started, the app starts directly with this process's own
                // token.
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            }
            return;
        }
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
    }
    /// <summary>
    /// Lazily yields same-named processes started at or after the given time whose main module is
    /// this exact path, ignoring case. Unreadable or non-matching processes are disposed here;
    /// yielded ones are disposed by the caller.
    /// </summary>
    private static IEnumerable<Process> Running(string path, DateTime after)
    {
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path)))
        {
            bool keep;
            try { keep = process.StartTime.ToUniversalTime() >= after && string.Equals(process.MainModule?.FileName, path, StringComparison.OrdinalIgnoreCase); }
            catch { keep = false; }
            if (keep) yield return process; else process.Dispose();
        }
    }
    /// <summary>
    /// Polls every 250 ms for up to 90 seconds until a matching main window carries the property
    /// "HuoZhangDa.Ready." plus the token.
    /// </summary>
    private static void WaitReady(string path, string token, DateTime after)
    {
        var clock = Stopwatch.StartNew();
        var seenRunning = false;
        while (clock.Elapsed < TimeSpan.FromSeconds(90))
        {
            bool running = false;
            foreach (var process in Running(path, after))
            {
                using (process)
                {
                    running = true;
                    if (process.MainWindowHandle != IntPtr.Zero &&
                        GetProp(process.MainWindowHandle, "HuoZhangDa.Ready." + token) != IntPtr.Zero)
                        return;
                }
            }
            // A process seen on one poll and gone on a later one fails at once; one never seen
            // leaves the loop waiting until the timeout.
            if (seenRunning && !running) throw new IOException("新版本在完成初始化前退出。");
            seenRunning |= running;
            Thread.Sleep(250);
        }
        throw new IOException("未收到新版本的启动就绪确认。");
    }
    /// <summary>
    /// Kills each instance started since the given time, waiting up to 10 seconds each. An
    /// IOException here leaves Activate before it moves any folder back.
    /// </summary>
    private static void StopCandidate(string path, DateTime after)
    {
        foreach (var process in Running(path, after))
            using (process)
            {
                if (!process.HasExited)
                {
                    process.Kill();
                    if (!process.WaitForExit(10000)) throw new IOException("未能停止本次启动的程序。");
                }
            }
    }
    private static bool IsElevated()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }
    private static string? FindRoot(string dir) => Directory.EnumerateFiles(dir, "SmeErp.exe", SearchOption.AllDirectories).Select(Path.GetDirectoryName).FirstOrDefault();
    /// <summary>
    /// Copies files only, so empty folders are not recreated. Each IOException is retried after 500
    /// ms, and the sixth failure for a file propagates.
    /// </summary>
    private static void CopyDir(string src, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(dest, Path.GetRelativePath(src, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            for (var attempt = 0; ; attempt++)
            {
                try { File.Copy(file, to, true); break; }
                catch (IOException) when (attempt < 5) { Thread.Sleep(500); }
            }
        }
    }
    /// <summary>
    /// Reads "--name value" pairs: ["--pid","12","--package","a.zip"] gives pid=12 and
    /// package=a.zip. A key takes the next argument even if it starts with "--", and a repeated key
    /// keeps its last value.
    /// </summary>
    private static Dictionary<string, string?> Parse(string[] args)
    {
        Dictionary<string, string?> d = new(); for (int i = 0; i + 1 < args.Length; i++) if (args[i].StartsWith("--")) d[args[i][2..]] = args[++i]; return d;
    }
    private static void Log(string msg) { try { File.AppendAllText(_log, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}\n"); } catch { } }
    /// <summary>
    /// Progress runs from 0 to 1 and is scaled to the bar's 0–100 range. With no Application
    /// running, the call does nothing.
    /// </summary>
    private static void Status(string text, double progress) => Application.Current?.Dispatcher.Invoke(() => { if (_status is not null) _status.Text = text; if (_bar is not null) _bar.Value = progress * 100; });
    private static Window BuildWindow()
    {
        _status = new TextBlock { Text = "准备升级…", Foreground = new SolidColorBrush(Color.FromRgb(74, 85, 104)), Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap };
        _bar = new ProgressBar { Height = 6, Maximum = 100, Margin = new Thickness(0, 14, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(47, 111, 237)), BorderThickness = new Thickness(0) };
        var panel = new StackPanel { Margin = new Thickness(28, 24, 28, 24) };
        panel.Children.Add(new TextBlock { Text = "正在升级货账达", FontSize = 17, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(_status);
        panel.Children.Add(_bar);
        panel.Children.Add(new TextBlock { Text = "升级期间请勿关闭电脑。账套数据不会被修改，失败时自动恢复原版本。", FontSize = 12, Foreground = Brushes.Gray, Margin = new Thickness(0, 14, 0, 0), TextWrapping = TextWrapping.Wrap });
        return new Window
        {
            Title = "货账达更新",
            Width = 440,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = panel,
            FontFamily = new FontFamily("Microsoft YaHei UI"),
            Topmost = true
        };
    }
    private static int RunWindow(Func<int> work)
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        var code = 0;
        var win = BuildWindow();
        // Work runs on the thread pool so the window stays responsive. The final status stays
        // visible 600 ms after success or 2.5 s after failure. Until then the window refuses to
        // close, so the update is not cut off; closing it ends app.Run.
        var done = false;
        win.Closing += (_, e) => e.Cancel = !done;
        win.Loaded += async (_, _) => { code = await Task.Run(work); await Task.Delay(code == 0 ? 600 : 2500); done = true; win.Close(); };
        app.Run(win);
        return code;
    }
}
