/*
 * Holds the download and app preferences as observable properties and stores them as a flat JSON
 * object keyed by property name. Load starts from the field defaults, replaces each key it can
 * read, then runs Normalize. Save writes the same eight keys, so a saved file loads back
 * unchanged. Clone and CopyFrom copy those eight values between instances, so a draft can be
 * edited and then written back onto the live object with change notifications.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ObneTix.App.ViewModels;

/// <summary>设置项的可变副本。确认保存时通过 CopyFrom 写回 live 实例，避免取消时污染运行态。</summary>
public sealed partial class AppSettings : ObservableObject
{
    /// <summary>
    /// The generated DownloadDir property starts at Downloads/ObneTix under the user profile, the
    /// same folder Normalize falls back to.
    /// </summary>
    [ObservableProperty] private string _downloadDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "ObneTix");
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ChunkCountText))] private int _chunkCount = 8;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MaxConcurrentText))] private int _maxConcurrent = 3;
    /// <summary>
    /// Zero means no limit, and a change here also refreshes SpeedLimitText and IsThrottled.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SpeedLimitText), nameof(IsThrottled))] private int _speedLimitKbps;
    [ObservableProperty] private bool _openFolderWhenDone;
    [ObservableProperty] private bool _startWithWindows;
    [ObservableProperty] private bool _autoCheckUpdate = true;
    [ObservableProperty] private bool _minimizeToTray = true;

    public string ChunkCountText => $"{ChunkCount} 片";
    public string MaxConcurrentText => $"{MaxConcurrent} 个";
    public bool IsThrottled => SpeedLimitKbps > 0;
    /// <summary>
    /// Values of 1024 and above switch to megabytes with one decimal. For example, 512 shows as 512
    /// KB/s, while 1536 / 1024.0 = 1.5 shows as 1.5 MB/s; zero or a negative value shows the
    /// no-limit label.
    /// </summary>
    public string SpeedLimitText => SpeedLimitKbps <= 0 ? "不限速"
        : SpeedLimitKbps < 1024 ? $"{SpeedLimitKbps} KB/s"
        : $"{SpeedLimitKbps / 1024.0:0.0} MB/s";

    public AppSettings Clone() => new()
    {
        DownloadDir = DownloadDir, ChunkCount = ChunkCount, MaxConcurrent = MaxConcurrent,
        SpeedLimitKbps = SpeedLimitKbps, OpenFolderWhenDone = OpenFolderWhenDone,
        StartWithWindows = StartWithWindows, AutoCheckUpdate = AutoCheckUpdate, MinimizeToTray = MinimizeToTray
    };

    public void CopyFrom(AppSettings s)
    {
        // Each assignment goes through the generated setter, so bound views get a change notice
        // only for values that actually differ.
        DownloadDir = s.DownloadDir;
        ChunkCount = s.ChunkCount;
        MaxConcurrent = s.MaxConcurrent;
        SpeedLimitKbps = s.SpeedLimitKbps;
        OpenFolderWhenDone = s.OpenFolderWhenDone;
        StartWithWindows = s.StartWithWindows;
        AutoCheckUpdate = s.AutoCheckUpdate;
        MinimizeToTray = s.MinimizeToTray;
    }

    public void Normalize()
    {
        if (string.IsNullOrWhiteSpace(DownloadDir))
            DownloadDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "ObneTix");
        // GetFullPath resolves a relative path against the current directory, and any path it
        // rejects is replaced by the default folder.
        try { DownloadDir = Path.GetFullPath(DownloadDir); }
        catch (Exception) { DownloadDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "ObneTix"); }
        // A ChunkCount of 20 becomes 16 and 0 becomes 1; MaxConcurrent is held to 1 through 5, and
        // a negative speed limit becomes 0.
        ChunkCount = Math.Clamp(ChunkCount, 1, 16);
        MaxConcurrent = Math.Clamp(MaxConcurrent, 1, 5);
        SpeedLimitKbps = Math.Max(0, SpeedLimitKbps);
    }

    /// <summary>
    /// A missing or corrupt file gives the defaults, and a missing or mistyped key gives that
    /// key's default; the result is normalized.
    /// </summary>
    public static AppSettings Load(string path)
    {
        var settings = new AppSettings();
        try
        {
            // A missing file raises FileNotFoundException, an IOException caught below; valid JSON
            // that is not an object, such as an array, leaves every default in place.
            if (JsonNode.Parse(File.ReadAllText(path)) is JsonObject json)
            {
                settings.DownloadDir = Read(json, nameof(DownloadDir), settings.DownloadDir);
                settings.ChunkCount = Read(json, nameof(ChunkCount), settings.ChunkCount);
                settings.MaxConcurrent = Read(json, nameof(MaxConcurrent), settings.MaxConcurrent);
                settings.SpeedLimitKbps = Read(json, nameof(SpeedLimitKbps), settings.SpeedLimitKbps);
                settings.OpenFolderWhenDone = Read(json, nameof(OpenFolderWhenDone), settings.OpenFolderWhenDone);
                settings.StartWithWindows = Read(json, nameof(StartWithWindows), settings.StartWithWindows);
                settings.AutoCheckUpdate = Read(json, nameof(AutoCheckUpdate), settings.AutoCheckUpdate);
                settings.MinimizeToTray = Read(json, nameof(MinimizeToTray), settings.MinimizeToTray);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        // Runs on every path, including after a caught exception, so loaded values are clamped the
        // same way as defaults.
        settings.Normalize();
        return settings;
    }

    public void Save(string path)
    {
        // Creates the parent folder first so a save to a new location does not fail.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var json = new JsonObject
        {
            [nameof(DownloadDir)] = DownloadDir, [nameof(ChunkCount)] = ChunkCount,
            [nameof(MaxConcurrent)] = MaxConcurrent, [nameof(SpeedLimitKbps)] = SpeedLimitKbps,
            [nameof(OpenFolderWhenDone)] = OpenFolderWhenDone, [nameof(StartWithWindows)] = StartWithWindows,
            [nameof(AutoCheckUpdate)] = AutoCheckUpdate, [nameof(MinimizeToTray)] = MinimizeToTray
        };
        File.WriteAllText(path, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private static T Read<T>(JsonObject json, string key, T fallback)
    {
        // A key that is absent or holds JSON null gives the fallback, and a value of the wrong
        // type makes GetValue throw, which also becomes the fallback.
        try { return json[key] is { } node ? node.GetValue<T>() : fallback; }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException) { return fallback; }
    }
}
