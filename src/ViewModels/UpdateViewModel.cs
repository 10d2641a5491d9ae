using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObneTix.App.Models;
using ObneTix.App.Services;

namespace ObneTix.App.ViewModels;

/// <summary>新版本对话框：展示版本与说明，下载更新包后交给更新程序并退出。</summary>
public sealed partial class UpdateViewModel : ObservableObject
{
    private readonly VersionInfo _info;
    private readonly UpdateService _updates;
    private CancellationTokenSource? _download;

    public UpdateViewModel(VersionInfo info, UpdateService updates)
    {
        _info = info;
        _updates = updates;
        Status = Enforced ? "这是一次强制更新，安装后才能继续使用。" : "";
    }

    /// <summary>A forced update cannot be postponed.</summary>
    public bool Enforced => _info.Enforce == 1;

    /// <summary>For example "新版本 v1.2.0（12.5 MB）"; the size is left out when unknown.</summary>
    public string VersionText => $"新版本 v{_info.Newversion}"
        + (_info.Packagesize > 0 ? $"（{Fmt.Size(_info.Packagesize)}）" : "");

    public string Notes => string.IsNullOrWhiteSpace(_info.Upgradetext) ? "修复已知问题，提升稳定性。" : _info.Upgradetext;

    /// <summary>Download progress, 0..1.</summary>
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _busy;

    /// <summary>
    /// Downloads and extracts the package, starts the staged applier and ends the app. A failure
    /// shows its message, and the command can simply run again.
    /// </summary>
    [RelayCommand]
    private async Task InstallAsync()
    {
        // The previous source is only replaced here, never disposed while Cancel might use it.
        _download = new CancellationTokenSource();
        var token = _download.Token;
        Busy = true;
        Progress = 0;
        Status = "正在下载更新…";
        try
        {
            // Progress<T> captures the UI context, so these callbacks run on the UI thread.
            var progress = new Progress<double>(p =>
            {
                Progress = Math.Clamp(p, 0, 1);
                Status = $"正在下载更新… {Progress * 100:0}%";
            });
            var staging = await _updates.DownloadAsync(_info, progress, token);
            Progress = 1;
            Status = "下载完成，正在重启安装…";
            UpdateApplier.Launch(staging);
            Application.Current.Shutdown();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            Status = "已取消下载";
        }
        catch (ApiException ex)
        {
            Status = ex.Message;
        }
        catch (Exception ex)
        {
            Status = "更新失败：" + ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>Stops a running download; does nothing otherwise.</summary>
    public void Cancel() => _download?.Cancel();
}
