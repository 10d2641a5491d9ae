/*
 * Tests AppSettings: Normalize clamping values into range, Save and Load round-tripping every
 * option, and Load falling back to defaults for a missing file, a corrupt file or a key with a bad
 * value.
 */
using ObneTix.App.ViewModels;

namespace ObneTix.Tests;

public class SettingsTests
{
    /// <summary>
    /// Read from a fresh instance so the tests don't depend on this machine's default folder.
    /// </summary>
    private static readonly string DefaultDir = new AppSettings().DownloadDir;

    [Fact]
    public void NormalizeClampsValuesAndRestoresBlankFolder()
    {
        var low = new AppSettings { DownloadDir = " ", ChunkCount = 0, MaxConcurrent = 0, SpeedLimitKbps = -5 };
        low.Normalize();
        // A blank folder returns to the default, counts below 1 rise to 1, and a negative speed
        // limit becomes 0.
        Assert.Equal((DefaultDir, 1, 1, 0), (low.DownloadDir, low.ChunkCount, low.MaxConcurrent, low.SpeedLimitKbps));

        var high = new AppSettings { DownloadDir = "relative", ChunkCount = 20, MaxConcurrent = 9, SpeedLimitKbps = 512 };
        high.Normalize();
        // ChunkCount 20 clamps to 16, MaxConcurrent 9 clamps to 5, 512 is kept, and a relative
        // folder resolves against the current directory.
        Assert.Equal((Path.GetFullPath("relative"), 16, 5, 512), (high.DownloadDir, high.ChunkCount, high.MaxConcurrent, high.SpeedLimitKbps));
    }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        var path = Path.Combine(StubHost.TempDir(), "settings.json");
        var saved = new AppSettings
        {
            DownloadDir = StubHost.TempDir(), ChunkCount = 4, MaxConcurrent = 2, SpeedLimitKbps = 1536,
            OpenFolderWhenDone = true, StartWithWindows = true, AutoCheckUpdate = false, MinimizeToTray = false
        };
        saved.Save(path);
        var loaded = AppSettings.Load(path);
        Assert.Equal(
            (saved.DownloadDir, 4, 2, 1536, true, true, false, false),
            (loaded.DownloadDir, loaded.ChunkCount, loaded.MaxConcurrent, loaded.SpeedLimitKbps,
             loaded.OpenFolderWhenDone, loaded.StartWithWindows, loaded.AutoCheckUpdate, loaded.MinimizeToTray));
    }

    [Fact]
    public void MissingOrCorruptFileOrKeyGivesDefaults()
    {
        var dir = StubHost.TempDir();
        // A missing file gives defaults, ChunkCount 8 among them.
        Assert.Equal(8, AppSettings.Load(Path.Combine(dir, "missing.json")).ChunkCount);

        var corrupt = Path.Combine(dir, "corrupt.json");
        File.WriteAllText(corrupt, "{ not json");
        // Unparsable JSON gives the default folder and MaxConcurrent 3.
        Assert.Equal((DefaultDir, 3), (AppSettings.Load(corrupt).DownloadDir, AppSettings.Load(corrupt).MaxConcurrent));

        var partial = Path.Combine(dir, "partial.json");
        File.WriteAllText(partial, """{ "ChunkCount": "many", "MaxConcurrent": 40 }""");
        var loaded = AppSettings.Load(partial);
        // A bad value for one key falls back to its default 8 while other keys still load; 40 is
        // clamped to 5, and the absent AutoCheckUpdate stays true.
        Assert.Equal((8, 5, true), (loaded.ChunkCount, loaded.MaxConcurrent, loaded.AutoCheckUpdate));
    }
}
