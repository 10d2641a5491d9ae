/*
 * Drives the main window. It loads the account profile, parses a share link into a file list,
 * queues the chosen files in a DownloadEngine and keeps a count of active jobs. Dialogs are not
 * opened here. Each need is raised as an event, and the window answers through AddDownloads,
 * SelectionCancelled, CompleteSignInAsync or SaveSettings. The engine fetches URLs through
 * ResolveLinkAsync, and job snapshots arrive on worker threads, so both send UI work back through
 * OnUi. A 401 from the profile, parse or link call drops the stored token and asks for sign-in
 * again.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.Versioning;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ObneTix.App.Download;
using ObneTix.App.Models;
using ObneTix.App.Services;

namespace ObneTix.App.ViewModels;

/// <summary>
/// 主窗口：账户信息、分享链接解析、下载队列。对话框由窗口负责，这里只发出请求事件。
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly AppServices _services;
    /// <summary>
    /// The engine is given ResolveLinkAsync, so each job asks this view model for its download URL.
    /// </summary>
    private readonly DownloadEngine _engine;
    /// <summary>Jobs already seen Completed, so "open folder when done" fires once per job.</summary>
    private readonly HashSet<DownloadJob> _finished = [];
    /// <summary>
    /// Holds 1 while a Refresh is posted to the UI thread and has not yet run. It is an int so that
    /// Interlocked can swap it.
    /// </summary>
    private int _refreshQueued;
    /// <summary>
    /// Set only while the SignInRequested handler is running.
    /// </summary>
    private bool _signInOpen;

    /// <summary>
    /// PushSettings must follow the engine's creation, so the engine starts with the saved chunk
    /// count, concurrency and speed limit.
    /// </summary>
    public MainViewModel(AppServices services)
    {
        _services = services;
        Settings = AppSettings.Load(AppPaths.Settings);
        _engine = new DownloadEngine(ResolveLinkAsync);
        PushSettings();
    }

    public event Action? SignInRequested;
    public event Action<FilePickerViewModel>? PickFilesRequested;
    public event Action<SingleFileConfirmViewModel>? ConfirmFileRequested;
    public event Action? SettingsRequested;
    public event Action? UpdateRequested;
    public event Action? PurchaseRequested;
    public event Action<string>? QuotaAlertRequested;
    public event Action? SignOutRequested;
    public event Action<string>? OpenUrlRequested;
    public event Action<string>? OpenFolderRequested;

    /// <summary>The live settings (the settings window edits a copy).</summary>
    public AppSettings Settings { get; }

    public ObservableCollection<DownloadItemViewModel> Downloads { get; } = [];

    /// <summary>
    /// Changing Nickname also notifies UserText, which falls back to "未登录" when the nickname is
    /// empty.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UserText))] private string _nickname = "";
    [ObservableProperty] private string _quotaText = "";
    [ObservableProperty] private string _shareLink = "";
    [ObservableProperty] private string _hint = "粘贴百度网盘分享链接，点“解析”选择要下载的文件";
    [ObservableProperty] private bool _busy;

    /// <summary>Jobs that are Queued, Running or Refreshing.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasActiveWork), nameof(ActiveText))] private int _activeCount;

    public bool HasActiveWork => ActiveCount > 0;
    /// <summary>
    /// With 3 active jobs this reads "3 个任务进行中". With none it is empty, and HasActiveWork is false.
    /// </summary>
    public string ActiveText => ActiveCount > 0 ? $"{ActiveCount} 个任务进行中" : "";
    public string UserText => string.IsNullOrEmpty(Nickname) ? "未登录" : Nickname;

    private ApiClient Api => _services.Api;


    /// <summary>
    /// Without a saved token the profile is not requested at all, and only sign-in is asked for.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (string.IsNullOrWhiteSpace(Api.Token))
        {
            RequestSignIn();
            return;
        }
        await LoadProfileAsync();
    }

    /// <summary>
    /// Both calls only reload the profile, which refreshes the nickname and quota and repeats the
    /// Baidu binding prompt if the account is still unbound.
    /// </summary>
    public Task CompleteSignInAsync() => LoadProfileAsync();

    public Task RefreshAfterPurchaseAsync() => LoadProfileAsync();

    /// <summary>Header text; without Baidu bound, sign-in is asked for and shows the binding QR.</summary>
    private async Task LoadProfileAsync()
    {
        try
        {
            var envelope = await Api.GetProfileAsync(CancellationToken.None);
            // Only 401 drops the token. Any other failure code just shows the server's message and
            // keeps the user signed in.
            if (envelope.Code == 401)
            {
                SignInAgain();
                return;
            }
            if (envelope.Code != 1 || envelope.Data is null)
            {
                Hint = string.IsNullOrWhiteSpace(envelope.Msg) ? "读取账户信息失败" : envelope.Msg;
                return;
            }
            var profile = envelope.Data;
            Nickname = string.IsNullOrWhiteSpace(profile.Nickname) ? "已登录" : profile.Nickname;
            QuotaText = "剩余流量 " + Fmt.Size(profile.Quota);
            // The nickname and quota are already shown. An unbound account is then sent back to
            // sign-in as well.
            if (!profile.BaiduBound)
            {
                Hint = "请先绑定百度网盘账号";
                RequestSignIn();
            }
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught here. Other exceptions from GetProfileAsync reach the
            // caller.
            Hint = ex.Message;
        }
    }

    /// <summary>The token was refused: drop it, so the login window starts from WeChat sign-in.</summary>
    private void SignInAgain()
    {
        // The token is cleared before the request, so the sign-in handler sees a signed-out state.
        ForgetToken();
        Hint = "登录已失效，请重新登录";
        RequestSignIn();
    }

    private void ForgetToken()
    {
        _services.TokenStore.Clear();
        // Once Api.Token is cleared, a late 401 in ResolveLinkAsync for the old token no longer
        // matches and is ignored.
        Api.Token = null;
        Nickname = "";
        QuotaText = "";
    }

    /// <summary>The login dialog is modal: requests while it is open are dropped, not stacked.</summary>
    private void RequestSignIn()
    {
        // A request made while the handler is still running returns at once. The finally reopens
        // the gate even if the handler throws.
        if (_signInOpen) return;
        _signInOpen = true;
        try { SignInRequested?.Invoke(); }
        finally { _signInOpen = false; }
    }


    [RelayCommand]
    private async Task ParseShareAsync()
    {
        var link = ShareLink.Trim();
        if (link.Length == 0)
        {
            Hint = "请先粘贴分享链接";
            return;
        }
        Busy = true;
        Hint = "正在解析分享链接…";
        // Busy stays on while a picker is open; AddDownloads or SelectionCancelled clears it.
        var handedOver = false;
        try
        {
            var envelope = await Api.ParseShareAsync(link, CancellationToken.None);
            if (envelope.Code == 401)
            {
                SignInAgain();
                return;
            }
            if (envelope.Code != 1 || envelope.Data is null)
            {
                Hint = string.IsNullOrWhiteSpace(envelope.Msg) ? "解析失败，请检查链接" : envelope.Msg;
                return;
            }
            var listing = envelope.Data;
            if (listing.Files.Count == 0)
            {
                Hint = "这个分享里没有可下载的文件";
                return;
            }
            Hint = "";
            // One file goes to the confirm dialog and several go to the picker. With no subscriber
            // to the needed event, nothing is handed over and the finally clears Busy.
            if (listing.Files.Count == 1 && ConfirmFileRequested is { } confirm)
            {
                handedOver = true;
                confirm(new SingleFileConfirmViewModel
                {
                    TaskId = listing.TaskId,
                    SourceFingerprint = listing.Fingerprint,
                    File = listing.Files[0],
                    DestinationDir = Settings.DownloadDir
                });
            }
            else if (listing.Files.Count > 1 && PickFilesRequested is { } pick)
            {
                handedOver = true;
                pick(new FilePickerViewModel(listing.TaskId, listing.Fingerprint, listing.Files, listing.Truncated, Settings.DownloadDir));
            }
        }
        catch (ApiException ex)
        {
            Hint = ex.Message;
        }
        finally
        {
            if (!handedOver) Busy = false;
        }
    }

    /// <summary>Queues every file not already listed (same share fingerprint and file id).</summary>
    public void AddDownloads(int taskId, string fingerprint, IEnumerable<FileEntry> files, string dir)
    {
        Busy = false;
        if (string.IsNullOrWhiteSpace(dir)) dir = Settings.DownloadDir;
        int added = 0, skipped = 0;
        string? error = null;
        foreach (var file in files)
        {
            // The key joins the share fingerprint and the file id, so fingerprint "abc" and file
            // "2" give "abc:2". The same file from the same share is skipped however often it is
            // picked.
            var id = fingerprint + ":" + file.Id;
            if (Downloads.Any(d => d.Id == id)) { skipped++; continue; }
            // Failures are caught per file, so one bad file does not stop the rest. Only the last
            // failure's text survives into the hint.
            try
            {
                var job = _engine.Add(new DownloadRequest(id, taskId, file.Id, file.Name, file.Size, dir, Path.Combine(dir, file.Name)));
                job.Changed += OnJobChanged;
                Downloads.Add(new DownloadItemViewModel(_engine, job));
                added++;
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                error = $"无法添加「{file.Name}」：{ex.Message}";
            }
        }
        ShareLink = "";
        // The hint checks in order: an error, then the added count, then "already listed" when
        // everything was skipped, else empty (for example, an empty selection).
        Hint = error ?? (added > 0 ? $"已添加 {added} 个下载任务" : skipped > 0 ? "所选文件已在下载列表中" : "");
        // Counts the new Queued jobs at once instead of waiting for their first Changed event.
        Refresh();
    }

    public void SelectionCancelled()
    {
        Busy = false;
        Hint = "已取消选择";
    }


    [RelayCommand] private void SignIn() => RequestSignIn();
    [RelayCommand] private void OpenSettings() => SettingsRequested?.Invoke();
    [RelayCommand] private void CheckUpdate() => UpdateRequested?.Invoke();
    [RelayCommand] private void Purchase() => PurchaseRequested?.Invoke();
    [RelayCommand] private void SignOut() => SignOutRequested?.Invoke();
    [RelayCommand] private void OpenUrl() => OpenUrlRequested?.Invoke(Api.BaseUri.AbsoluteUri);

    [RelayCommand]
    private void OpenFolder(DownloadItemViewModel? card)
    {
        // A null card, as from a command fired without a parameter, is ignored.
        if (card is not null) OpenFolderRequested?.Invoke(card.TargetDir);
    }

    /// <summary>Removes the card and its job; the part file and breakpoint stay on disk.</summary>
    [RelayCommand]
    private void Remove(DownloadItemViewModel? card)
    {
        if (card is null) return;
        // Forget unhooks Changed and removes the job from _finished, so the set does not keep jobs
        // that are no longer listed.
        _engine.Remove(card.Job);
        Forget(card);
        Downloads.Remove(card);
        Refresh();
    }

    private void Forget(DownloadItemViewModel card)
    {
        card.Job.Changed -= OnJobChanged;
        card.Detach();
        _finished.Remove(card.Job);
    }


    /// <summary>Pushes the settings into the engine, saves them, sets autostart. Throws when saving fails.</summary>
    public void SaveSettings()
    {
        // PushSettings runs before Save, so the engine already uses the new values even when
        // saving throws.
        PushSettings();
        Settings.Save(AppPaths.Settings);
        if (OperatingSystem.IsWindows()) WriteAutostart(Settings.StartWithWindows);
    }

    [SupportedOSPlatform("windows")]
    private static void WriteAutostart(bool enabled)
    {
        // Opens the current user's Run key, creating it if it is missing. The exe path is quoted
        // so that a path with spaces stays one command.
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        // When autostart is off or the process path is unknown, the entry is removed. A missing
        // entry is not an error.
        if (enabled && Environment.ProcessPath is { } exe) key.SetValue("ObneTix", $"\"{exe}\"");
        else key.DeleteValue("ObneTix", throwOnMissingValue: false);
    }

    private void PushSettings()
    {
        _engine.ChunkCount = Settings.ChunkCount;
        _engine.MaxConcurrent = Settings.MaxConcurrent;
        _engine.SpeedLimitKbps = Settings.SpeedLimitKbps;
    }


    /// <summary>Stops every job (breakpoints stay), clears the list and the token, then asks for sign-in.</summary>
    public async Task SignOutLocalAsync()
    {
        await _engine.StopAsync();
        // Each card is unhooked before Clear, so its job no longer calls OnJobChanged or stays in
        // _finished.
        foreach (var card in Downloads) Forget(card);
        Downloads.Clear();
        _finished.Clear();
        ForgetToken();
        ShareLink = "";
        Busy = false;
        Hint = "已退出登录";
        Refresh();
        // Sign-in is asked for last, after the list, token and header have been reset and
        // ActiveCount has been recounted to 0.
        RequestSignIn();
    }

    public Task StopAsync() => _engine.StopAsync();


    /// <summary>
    /// Runs on engine threads. 402 opens the purchase dialog and 401 the login dialog (on the UI
    /// thread); every refusal fails the job with the server's message.
    /// </summary>
    private async Task<string> ResolveLinkAsync(DownloadRequest request, CancellationToken ct)
    {
        // Captured before the request, so the 401 branch can tell whether the token has changed
        // since.
        var token = Api.Token;
        var envelope = await Api.GetDownloadLinkAsync(request.TaskId, request.FileId, ct);
        // Success needs code 1 and a non-blank URL. Code 1 without a URL still fails the job with
        // the fallback message.
        if (envelope.Code == 1 && !string.IsNullOrWhiteSpace(envelope.Data?.Url)) return envelope.Data.Url;
        var message = string.IsNullOrWhiteSpace(envelope.Msg) ? "获取下载地址失败" : envelope.Msg;
        // The dialogs are only posted to the UI thread. The exception below is thrown on the
        // engine thread either way, so the job fails whatever the user does in the dialog.
        if (envelope.Code == 402) OnUi(() => QuotaAlertRequested?.Invoke(message));
        // A 401 for a token that has since been replaced (a new sign-in) is ignored.
        else if (envelope.Code == 401) OnUi(() => { if (Api.Token == token) SignInAgain(); });
        throw new ApiException(message);
    }

    /// <summary>Snapshots arrive from worker threads; one recount is queued at a time.</summary>
    private void OnJobChanged(object? sender, DownloadSnapshot snapshot)
    {
        // Exchange returns the old flag. If it was already 1, a pending refresh will cover this
        // snapshot, so a burst of 50 snapshots posts a single Refresh.
        if (Interlocked.Exchange(ref _refreshQueued, 1) == 1) return;
        OnUi(() =>
        {
            // The flag is cleared before Refresh, so a change that arrives during the recount
            // queues another pass instead of being lost.
            Volatile.Write(ref _refreshQueued, 0);
            Refresh();
        });
    }

    /// <summary>Recounts active jobs and reports newly completed ones. UI thread only.</summary>
    private void Refresh()
    {
        var active = 0;
        foreach (var card in Downloads)
        {
            // Any other state counts as neither active nor finished. HashSet.Add returns false for
            // a job already seen, so the folder opens at most once per job, and only if the
            // setting is on at that moment.
            var state = card.Job.Snapshot.State;
            if (state is DownloadState.Queued or DownloadState.Running or DownloadState.Refreshing) active++;
            else if (state == DownloadState.Completed && _finished.Add(card.Job) && Settings.OpenFolderWhenDone)
                OpenFolderRequested?.Invoke(card.TargetDir);
        }
        ActiveCount = active;
    }

    private static void OnUi(Action action)
    {
        // With no current Application or dispatcher, the action runs inline on the calling thread.
        var dispatcher = Application.Current?.Dispatcher;
        // InvokeAsync posts without waiting, so engine threads never block on the UI thread.
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.InvokeAsync(action);
    }
}
