using System.Diagnostics;

namespace ObneTix.App.Services;

/// <summary>
/// The file swap of an update. The staged exe is started with
/// <c>--apply-update &lt;pid&gt; &lt;staging&gt; &lt;installDir&gt;</c>, waits for the old process,
/// copies itself over the install folder and starts the installed exe with <c>--cleanup &lt;staging&gt;</c>.
/// </summary>
public static class UpdateApplier
{
    private const string ApplyFlag = "--apply-update", CleanupFlag = "--cleanup";

    private static string ExeName => Path.GetFileName(Environment.ProcessPath ?? "ObneTix.exe");

    public static bool IsApplyRequest(string[] args) => args.Length >= 4 && args[0] == ApplyFlag;

    /// <summary>Starts the staged exe with the apply arguments; the caller then shuts down.</summary>
    public static void Launch(string stagingDir)
    {
        var start = new ProcessStartInfo(Path.Combine(stagingDir, ExeName)) { UseShellExecute = false };
        foreach (var arg in new[] { ApplyFlag, Environment.ProcessId.ToString(), stagingDir, AppContext.BaseDirectory })
            start.ArgumentList.Add(arg);
        Process.Start(start);
    }

    public static bool TryApply(string[] args, out string message)
    {
        var (pid, staging, installDir) = (args[1], args[2], args[3]);
        try
        {
            if (int.TryParse(pid, out var id) && !WaitForExit(id))
            {
                message = "旧版本仍在运行，无法完成更新。请关闭后重试。";
                return false;
            }
            if (!Directory.Exists(staging))
            {
                message = "找不到更新文件：" + staging;
                return false;
            }
            foreach (var file in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(installDir, Path.GetRelativePath(staging, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, true);
            }
            var start = new ProcessStartInfo(Path.Combine(installDir, ExeName)) { UseShellExecute = false, WorkingDirectory = installDir };
            start.ArgumentList.Add(CleanupFlag);
            start.ArgumentList.Add(staging);
            Process.Start(start);
            message = "";
            return true;
        }
        catch (Exception ex)
        {
            message = "更新未能完成：" + ex.Message;
            return false;
        }
    }

    /// <summary>Deletes the folder named after --cleanup, retrying while the old process lets go.</summary>
    public static Task ScheduleCleanup(string[] args)
    {
        var at = Array.IndexOf(args, CleanupFlag);
        if (at < 0 || at + 1 >= args.Length) return Task.CompletedTask;
        var folder = args[at + 1];
        return Task.Run(async () =>
        {
            for (var attempt = 0; attempt < 30 && Directory.Exists(folder); attempt++)
            {
                try { Directory.Delete(folder, true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { await Task.Delay(1000); }
            }
        });
    }

    /// <summary>True once the process has ended (or never existed), within 30 seconds.</summary>
    private static bool WaitForExit(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return process.WaitForExit(30_000);
        }
        catch (ArgumentException) { return true; }
    }
}
