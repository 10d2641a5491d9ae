using System.IO.Compression;
using ObneTix.App.Services;

namespace ObneTix.Tests;

public class UpdateTests
{
    [Fact]
    public async Task NewerVersionIsOfferedDownloadedAndStaged()
    {
        var zip = Path.Combine(StubHost.TempDir(), "update.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("ObneTix.txt").Open())) writer.Write("1.2.0");
        // The stub offers this zip as version 1.2.0 and marks it as enforced (1).
        await using var host = await StubHost.StartAsync("--update", zip, "--update-version", "1.2.0", "--update-enforce", "1");
        var updates = StubHost.TempDir();

        // When the current version equals the offered one, no update is returned. An unparsable
        // current version throws instead.
        Assert.Null(await new UpdateService(host.Api(), updates, "1.2.0").CheckAsync(default));
        await Assert.ThrowsAsync<ApiException>(() => new UpdateService(host.Api(), updates, "not-a-version").CheckAsync(default));

        var service = new UpdateService(host.Api(), updates, "1.0.0");
        var info = (await service.CheckAsync(default))!;
        // The offered size must equal the zip's byte length on disk.
        Assert.Equal(("1.2.0", 1, new FileInfo(zip).Length), (info.Newversion, info.Enforce, info.Packagesize));

        var progress = new List<double>();
        var staging = await service.DownloadAsync(info, new Progress<double>(progress.Add), default);
        Assert.Equal("1.2.0", File.ReadAllText(Path.Combine(staging, "ObneTix.txt")));

        // If the declared Packagesize does not match the bytes received, the download fails.
        await Assert.ThrowsAsync<ApiException>(() => service.DownloadAsync(info with { Packagesize = info.Packagesize + 1 }, null, default));
    }

    [Fact]
    public async Task ApplyCopiesStagedFilesAndStartsTheInstalledProgram()
    {
        // The installed program is a script under this process's own file name, which the
        // applier starts; it records the arguments it was given.
        var (staging, install) = (StubHost.TempDir(), StubHost.TempDir());
        var exe = Path.GetFileName(Environment.ProcessPath!);
        File.WriteAllText(Path.Combine(staging, exe), "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/started\"\n");
        // 0b111_101_101 is mode 0755, so the script can be executed.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(Path.Combine(staging, exe), (UnixFileMode)0b111_101_101);
        File.WriteAllText(Path.Combine(install, "old.txt"), "old");
        // This gives the apply request the id of a process that has already exited.
        using var ended = System.Diagnostics.Process.Start("true")!;
        ended.WaitForExit();
        string[] args = ["--apply-update", ended.Id.ToString(), staging, install];

        Assert.True(UpdateApplier.IsApplyRequest(args));
        Assert.False(UpdateApplier.IsApplyRequest(["--cleanup", staging]));
        Assert.True(UpdateApplier.TryApply(args, out _));
        var started = Path.Combine(install, "started");
        // The program is started without waiting, so this polls for up to 50 × 100 ms, about 5
        // seconds.
        for (var i = 0; i < 50 && !File.Exists(started); i++) await Task.Delay(100);
        Assert.Equal($"--cleanup {staging}", File.ReadAllText(started).Trim());

        await UpdateApplier.ScheduleCleanup(["--cleanup", staging]);
        Assert.False(Directory.Exists(staging));

        // Once cleanup has removed the staging directory, applying again fails and the message
        // names that directory.
        Assert.False(UpdateApplier.TryApply(args, out var message));
        Assert.Contains(staging, message);
    }
}
