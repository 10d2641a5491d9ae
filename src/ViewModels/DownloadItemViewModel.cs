/*
 * Wraps one download job for display: the constructor copies the job's current snapshot into
 * observable properties, then subscribes to the job's Changed event. Later snapshots are switched
 * onto the WPF dispatcher when raised on another thread, then applied field by field. Setters
 * raise notifications for the derived progress, rate, ETA, status and button properties, so the
 * card refreshes from those. Commands pass pause, resume and retry to the engine, and Detach must
 * be called to stop listening.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObneTix.App.Download;
using ObneTix.App.Models;

namespace ObneTix.App.ViewModels;

/// <summary>
/// 单个下载条目的视图模型。监听引擎推送的快照，驱动自绘卡片的进度动画、泳道渲染与状态
/// /操作按钮的可用性。引擎推送来自后台线程，落到 UI 时统一切回 Dispatcher。
/// </summary>
public sealed partial class DownloadItemViewModel : ObservableObject
{
    private readonly DownloadEngine _engine;

    public DownloadItemViewModel(DownloadEngine engine, DownloadJob job)
    {
        _engine = engine;
        Job = job;
        Name = job.Request.Name;
        // GetDirectoryName returns null for a root path, and then the request's own
        // TargetDirectory is used.
        TargetDir = Path.GetDirectoryName(job.Request.TargetPath) ?? job.Request.TargetDirectory;
        // The initial state comes from the current snapshot, so the card is filled before any
        // Changed event arrives.
        Apply(job.Snapshot);
        job.Changed += OnJobChanged;
    }

    public DownloadJob Job { get; }
    public string Id => Job.Request.Id;
    public string FileId => Job.Request.FileId;
    public int TaskId => Job.Request.TaskId;

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _targetDir = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SizeText))] private long _size;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SizeText), nameof(Progress), nameof(PercentText))] private long _received;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LaneCount))] private double[] _lanes = [0];
    [ObservableProperty] private double[] _carried = [0];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText), nameof(IsRunning), nameof(CanPause), nameof(PauseTip), nameof(RateText), nameof(EtaText), nameof(Progress), nameof(PercentText), nameof(SizeText))]
    private DownloadState _state;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RateText))] private double _speed;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EtaText))] private TimeSpan _eta;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText))] private string _error = "";
    [ObservableProperty] private bool _isExpanded = true;

    public int LaneCount => Lanes.Length;
    /// <summary>
    /// With a known size, Received 512 of Size 2048 gives 0.25, clamped to 0–1. With no size yet,
    /// the value is 1 only once the job is completed.
    /// </summary>
    public double Progress => Size > 0 ? Math.Clamp(Received / (double)Size, 0.0, 1.0) : (State == DownloadState.Completed ? 1.0 : 0.0);
    /// <summary>
    /// A Progress of 0.25 shows as "25.0%". An unknown size before completion shows the preparing
    /// text instead.
    /// </summary>
    public string PercentText => Size <= 0 && State != DownloadState.Completed ? "准备中" : (Progress * 100).ToString("0.0") + "%";
    public string SizeText => Size <= 0 && State != DownloadState.Completed
        ? "正在获取文件大小"
        : $"{Fmt.Size(Received)} / {Fmt.Size(Size)}";

    public string RateText => State is DownloadState.Running or DownloadState.Refreshing ? Fmt.Rate(Speed) : "--";
    public string EtaText => State is DownloadState.Running or DownloadState.Refreshing ? Fmt.Eta(Eta) : "--:--";
    public bool IsRunning => State == DownloadState.Running;
    public bool CanPause => State is DownloadState.Queued or DownloadState.Running or DownloadState.Refreshing;
    public string PauseTip => State == DownloadState.Paused ? "继续" : "暂停";

    public string StatusText => State switch
    {
        DownloadState.Queued => "排队中",
        DownloadState.Running => "下载中",
        DownloadState.Paused => "已暂停 · 断点已保留",
        DownloadState.Refreshing => "地址已过期 · 正在换链",
        DownloadState.Completed => "已完成",
        DownloadState.Failed => string.IsNullOrEmpty(Error) ? "下载失败" : Error,
        _ => ""
    };

    [RelayCommand]
    private void TogglePause()
    {
        // Only Paused resumes. Every other state, including Completed and Failed, is sent to
        // Pause.
        if (State == DownloadState.Paused) _engine.Resume(Job);
        else _engine.Pause(Job);
    }

    [RelayCommand]
    private void Retry() => _engine.Retry(Job);

    /// <summary>从监听中解绑；任务被移除时由下载页调用，避免内存泄漏。</summary>
    public void Detach() => Job.Changed -= OnJobChanged;

    private void OnJobChanged(object? sender, DownloadSnapshot snapshot)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no running Application, or when already on the UI thread, the snapshot is applied
        // directly.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // InvokeAsync queues the update without blocking the engine's background thread.
            dispatcher.InvokeAsync(() => Apply(snapshot));
            return;
        }
        Apply(snapshot);
    }

    private void Apply(DownloadSnapshot snapshot)
    {
        Size = snapshot.Size;
        Received = snapshot.Received;
        Lanes = snapshot.Lanes;
        Carried = snapshot.Carried;
        Speed = snapshot.Speed;
        Eta = snapshot.Eta;
        Error = snapshot.Error;
        // State is set last, so its many dependent notifications read the already updated size,
        // speed, ETA and error.
        State = snapshot.State;
    }
}
