/*
 * Runs the login window's two sign-in routes: a WeChat login that is the default when the API
 * client has no token, and a Baidu Netdisk QR binding that is shown directly when a token already
 * exists or when the user expands it. Each route runs as a cycle with its own
 * CancellationTokenSource, and starting a new cycle cancels the previous one of that route. Both
 * routes end in a loop that polls the backend every two seconds and hands a confirmed result to
 * CompleteLoginAsync. That method latches _loginCompleted so only the first confirmation wins; it
 * then cancels both cycles, saves the token and raises LoggedIn. Stop ends everything, and no
 * cycle starts after it.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObneTix.App.Controls;
using ObneTix.App.Models;
using ObneTix.App.Services;
using QRCoder;

namespace ObneTix.App.ViewModels;

public sealed partial class LoginViewModel : ObservableObject
{
    private readonly ApiClient _api;
    /// <summary>
    /// Ticks once per second and counts SecondsLeft down for the Baidu QR. It is started only after
    /// NewQrCodeAsync has set SecondsLeft, and stopped on refresh, expiry, login or Stop.
    /// </summary>
    private readonly DispatcherTimer _countdown = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly TokenStore _tokenStore;
    /// <summary>
    /// Drives the in-window WeChat QR code and is built from the API base address. It is disposed
    /// in Stop.
    /// </summary>
    private readonly WechatQrSession _wechatQr;
    [ObservableProperty] private string _authCode = "";
    [ObservableProperty] private string _authUrl = "";
    [ObservableProperty] private BitmapImage? _qrImage;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsQrWaiting), nameof(QrHint))]
    private QrStage _stage = QrStage.Waiting;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CountdownText))]
    private int _secondsLeft;
    [ObservableProperty] private string _copyHint = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(QrHint))]
    private string _statusHint = "";
    [ObservableProperty] private bool _isWechatWaiting;
    [ObservableProperty] private bool _isBaiduVisible;
    [ObservableProperty] private bool _isWechatVisible = true;
    [ObservableProperty] private string _subtitle =
        "推荐使用微信快速登录；也可展开百度网盘扫码";
    [ObservableProperty] private BitmapImage? _wechatQrImage;
    [ObservableProperty] private string _wechatWebUrl = "";
    [ObservableProperty] private string _wechatButtonText = "刷新微信二维码";
    [ObservableProperty] private string _wechatHint = "正在获取微信二维码…";
    /// <summary>
    /// A one-way latch: it is 0 until a login completes and then 1. Loops read it with
    /// Volatile.Read, and only CompleteLoginAsync sets it, through Interlocked.CompareExchange.
    /// </summary>
    private int _loginCompleted;
    /// <summary>
    /// Cancels the current Baidu attempt; it is replaced on every refresh and cancelled by the
    /// countdown at expiry.
    /// </summary>
    private CancellationTokenSource? _baiduCycle;
    private CancellationTokenSource? _wechatCycle;
    /// <summary>
    /// Set by Stop; both start methods check it, and so does the final LoggedIn call.
    /// </summary>
    private bool _stopped;

    public LoginViewModel(ApiClient api, TokenStore tokenStore)
    {
        _api = api;
        _tokenStore = tokenStore;
        _wechatQr = new WechatQrSession(api.BaseUri);
        _countdown.Tick += OnCountdown;
    }

    /// <summary>
    /// Formats the remaining time as minutes and zero-padded seconds, for example 125 gives "2:05".
    /// </summary>
    public string CountdownText =>
        $"{SecondsLeft / 60}:{SecondsLeft % 60:00}";

    public bool IsQrWaiting => Stage == QrStage.Waiting;

    /// <summary>
    /// A non-empty StatusHint always overrides the stage's default text, so the default text
    /// appears only when StatusHint has been cleared.
    /// </summary>
    public string QrHint =>
        !string.IsNullOrEmpty(StatusHint) ? StatusHint : Stage switch
        {
            QrStage.Waiting => "使用百度网盘 App 扫码并确认登录",
            QrStage.Confirmed => "已确认，正在进入…",
            _ => "百度网盘二维码已过期"
        };

    public event Action? LoggedIn;

    public event Action<string>? OpenUrlRequested;

    public void Start()
    {
        // A token already present means only Baidu binding is needed, so the WeChat panel is
        // hidden and a Baidu QR is requested at once. Both calls are fire-and-forget because every
        // failure is caught inside them.
        if (!string.IsNullOrWhiteSpace(_api.Token))
        {
            IsWechatVisible = false;
            IsBaiduVisible = true;
            Subtitle = "使用百度网盘 App 扫码完成绑定";
            _ = NewQrCodeAsync();
            return;
        }
        _ = WechatLoginAsync();
    }

    /// <summary>
    /// Concurrent runs are allowed so that a refresh can start while an earlier attempt is still
    /// polling; the earlier one is cancelled below.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task WechatLoginAsync()
    {
        // Nothing new starts after Stop or after a login. The previous cycle is cancelled before
        // it is replaced, so its polling loops and scan watcher exit.
        if (_stopped || Volatile.Read(in _loginCompleted) != 0) return;
        _wechatCycle?.Cancel();
        _wechatCycle?.Dispose();
        _wechatCycle = new CancellationTokenSource();
        var cancellationToken = _wechatCycle.Token;
        IsWechatWaiting = true;
        WechatQrImage = null;
        WechatWebUrl = "";
        WechatButtonText = "正在发起微信登录…";
        WechatHint = "正在向服务器申请一次性登录码";
        try
        {
            var response = await _api.GetWechatLoginAsync(cancellationToken);
            // The server's message is used only on rejection; a missing code or a URL that is not
            // an absolute http(s) address is treated the same way.
            if (response.Code != 1 || response.Data is null
                || string.IsNullOrWhiteSpace(response.Data.Code)
                || !Uri.TryCreate(
                    response.Data.Url,
                    UriKind.Absolute,
                    out var loginUri)
                || loginUri.Scheme is not ("https" or "http"))
            {
                WechatHint = string.IsNullOrWhiteSpace(response.Msg)
                    ? "微信登录发起失败，请重试"
                    : response.Msg;
                return;
            }
            WechatWebUrl = loginUri.AbsoluteUri;
            WechatQrHandle? handle = null;
            // A failure here is not fatal. Cancellation is rethrown to the outer handler, while
            // any other error falls back to opening the URL in a browser, and server polling below
            // still runs.
            try
            {
                handle = await _wechatQr.BeginAsync(
                    loginUri,
                    cancellationToken);
            }
            catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
                WechatQrImage = null;
                WechatButtonText = "重新发起微信登录";
                WechatHint = "窗口内二维码不可用，已改用浏览器登录";
                OpenUrlRequested?.Invoke(loginUri.AbsoluteUri);
            }
            if (handle is not null)
            {
                WechatQrImage = Images.FromBytes(handle.Image);
                WechatButtonText = "刷新微信二维码";
                WechatHint = "请用微信扫描二维码登录";
                // The watcher runs unawaited beside server polling and shares its token. It only
                // updates hints and passes the scan code to the QR session, while the login itself
                // completes in PollWechatAsync.
                _ = WatchWechatScanAsync(
                    handle,
                    response.Data.ExpiresIn,
                    cancellationToken);
            }
            // Any failure from polling other than ApiException, which it handles itself, reaches
            // the catch blocks below.
            await PollWechatAsync(
                response.Data,
                cancellationToken);
            return;
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (ApiException ex)
        {
            WechatHint = ex.Message;
            return;
        }
        catch (Exception)
        {
            WechatHint = "微信登录发起失败，请稍后重试";
            return;
        }
        finally
        {
            // After a successful login the button keeps the success text set by
            // CompleteLoginAsync; a cancelled attempt leaves the newer attempt's state alone.
            if (Volatile.Read(in _loginCompleted) == 0
                && !cancellationToken.IsCancellationRequested)
            {
                IsWechatWaiting = false;
                WechatButtonText = "刷新微信二维码";
            }
        }
    }

    private async Task WatchWechatScanAsync(
        WechatQrHandle handle,
        int expiresInSeconds,
        CancellationToken cancellationToken)
    {
        try
        {
            // The deadline is counted on the monotonic tick clock and is at least one second, so
            // an ExpiresIn of 0 still gives 1000 ms.
            var expiresAt = Environment.TickCount64
                + Math.Max(1, expiresInSeconds) * 1000L;
            var failures = 0;
            while (Environment.TickCount64 < expiresAt
                   && Volatile.Read(in _loginCompleted) == 0)
            {
                var startedAt = Environment.TickCount64;
                WechatScanResult result;
                try
                {
                    result = await _wechatQr.PollAsync(handle.Uuid,
                        cancellationToken);
                    failures = 0;
                }
                catch (Exception)
                    when (!cancellationToken.IsCancellationRequested)
                {
                    failures++;
                    if (failures >= 3)
                    {
                        WechatHint = "微信扫码状态读取失败，可点下方改用浏览器登录";
                        return;
                    }
                    await Task.Delay(TimeSpan.FromSeconds(2),
                        cancellationToken);
                    continue;
                }

                // Stages not listed here fall through to the pacing delay and the loop polls
                // again.
                switch (result.Stage)
                {
                    case WechatScanStage.Confirmed:
                        WechatHint = "已确认，正在进入…";
                        await _wechatQr.ConfirmAsync(handle, result.Code,
                            cancellationToken);
                        return;
                    case WechatScanStage.Scanned:
                        WechatHint = "已扫码，请在手机上确认登录";
                        break;
                    case WechatScanStage.Cancelled:
                        WechatHint = "已在手机上取消，请刷新二维码重试";
                        return;
                    case WechatScanStage.Expired:
                        WechatHint = "微信二维码已过期，请刷新";
                        return;
                }
                // Each round takes at least one second. A poll that took 300 ms is followed by a
                // 700 ms wait, while one that took longer than a second is followed by none.
                var elapsed = Environment.TickCount64 - startedAt;
                if (elapsed < 1000L)
                    await Task.Delay(
                        TimeSpan.FromMilliseconds(1000L - elapsed),
                        cancellationToken);
            }
            // The loop ends at the deadline or on a login, and the expiry hint is written only
            // when no login happened.
            if (Volatile.Read(in _loginCompleted) == 0)
                WechatHint = "微信二维码已过期，请刷新";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            if (Volatile.Read(in _loginCompleted) == 0)
                WechatHint = "微信扫码未能完成，可点下方改用浏览器登录";
        }
    }

    private async Task PollWechatAsync(
        WechatLoginInfo login,
        CancellationToken cancellationToken)
    {
        // The first poll comes two seconds after start because the delay sits at the top of the
        // loop.
        var expiresAt = Environment.TickCount64
            + Math.Max(1, login.ExpiresIn) * 1000L;
        var failures = 0;
        while (Environment.TickCount64 < expiresAt
               && Volatile.Read(in _loginCompleted) == 0)
        {
            await Task.Delay(TimeSpan.FromSeconds(2),
                cancellationToken);
            ApiEnvelope<PollInfo> response;
            try
            {
                response = await _api.PollAsync(login.Code,
                    cancellationToken);
                failures = 0;
            }
            catch (ApiException ex)
            {
                failures++;
                if (failures >= 3) WechatHint = ex.Message;
                continue;
            }

            // Code 0 means the login code is no longer valid, so polling stops with the server's
            // message.
            if (response.Code == 0)
            {
                WechatHint = string.IsNullOrWhiteSpace(response.Msg)
                    ? "微信登录码已失效，请重新发起"
                    : response.Msg;
                return;
            }
            if (response.Code == 1 && response.Data is
                { Status: var status }
                && string.Equals(status, "confirmed",
                    StringComparison.OrdinalIgnoreCase))
            {
                // A confirmation without a token ends the WeChat attempt; the user must start a
                // new one.
                if (string.IsNullOrWhiteSpace(response.Data.Token))
                {
                    WechatHint = "微信授权响应缺少 token，请重新发起";
                    return;
                }
                await CompleteLoginAsync(response.Data, "微信");
                return;
            }
        }
        if (Volatile.Read(in _loginCompleted) == 0)
            WechatHint = "微信登录码已过期，请重新发起";
    }

    [RelayCommand]
    private void OpenWechatWeb()
    {
        if (string.IsNullOrWhiteSpace(WechatWebUrl)) return;
        WechatHint = "已在浏览器打开，确认后本窗口会自动进入";
        OpenUrlRequested?.Invoke(WechatWebUrl);
    }

    [RelayCommand]
    private async Task ShowBaiduQrAsync()
    {
        // Only the first expansion requests a QR code; later refreshes go through the NewQrCode
        // command.
        if (IsBaiduVisible) return;
        IsBaiduVisible = true;
        await NewQrCodeAsync();
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task NewQrCodeAsync()
    {
        if (_stopped || Volatile.Read(in _loginCompleted) != 0) return;
        _baiduCycle?.Cancel();
        _baiduCycle?.Dispose();
        _baiduCycle = new CancellationTokenSource();
        var cancellationToken = _baiduCycle.Token;
        // The timer is stopped before the state is reset so a tick from the old code cannot mark
        // the new one as expired.
        _countdown.Stop();
        Stage = QrStage.Waiting;
        StatusHint = "正在获取百度网盘二维码…";
        CopyHint = "";
        AuthCode = "";
        AuthUrl = "";
        QrImage = null;
        try
        {
            var response = await _api.GetQrCodeAsync(cancellationToken);
            if (response.Code != 1 || response.Data is null
                || string.IsNullOrWhiteSpace(response.Data.Code)
                || string.IsNullOrWhiteSpace(response.Data.Url))
            {
                Stage = QrStage.Expired;
                StatusHint = string.IsNullOrWhiteSpace(response.Msg)
                    ? "获取百度网盘二维码失败，请重试"
                    : response.Msg;
                return;
            }
            AuthCode = response.Data.Code;
            AuthUrl = response.Data.Url;
            // The deadline is fixed before the image download, so download time is counted. With
            // ExpiresIn 120 and a 1.5 s download, 118,500 ms remain, and rounding up gives 119
            // seconds.
            var expiresAt = Environment.TickCount64
                + Math.Max(1, response.Data.ExpiresIn) * 1000L;
            // Stays empty when the server image loads, so StatusHint is cleared and QrHint falls
            // back to the stage text.
            var qrStatusHint = "";
            if (!string.IsNullOrWhiteSpace(response.Data.ImageUrl))
            {
                try
                {
                    QrImage = Images.FromBytes(
                        await _api.GetQrImageAsync(response.Data.ImageUrl,
                            cancellationToken));
                }
                catch (OperationCanceledException)
                when (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception)
                {
                    // A migrated backend may gracefully fall back to the guide URL.
                    QrImage = Render(AuthUrl);
                    qrStatusHint = "百度二维码加载失败，请使用网页授权备用入口";
                }
            }
            else
            {
                QrImage = Render(AuthUrl);
                qrStatusHint = "当前服务端仅支持网页授权，请复制链接后完成绑定";
            }
            SecondsLeft = Math.Max(1, (int)Math.Ceiling(
                (expiresAt - Environment.TickCount64) / 1000.0));
            StatusHint = qrStatusHint;
            Stage = QrStage.Waiting;
            _countdown.Start();
            // Polling is awaited here, so its cancellation and its ApiException and other failures
            // land in the catch blocks below.
            await PollBaiduAsync(response.Data.Code, cancellationToken);
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (ApiException ex)
        {
            Stage = QrStage.Expired;
            StatusHint = ex.Message;
        }
        catch (Exception ex)
        {
            Stage = QrStage.Expired;
            StatusHint = "二维码生成失败：" + ex.Message;
        }
    }

    private async Task PollBaiduAsync(string code, CancellationToken cancellationToken)
    {
        var failures = 0;
        // The loop also ends when the countdown marks the code expired; the countdown cancels the
        // cycle as well, and the delay then throws OperationCanceledException.
        while (Stage == QrStage.Waiting && SecondsLeft > 0
               && Volatile.Read(in _loginCompleted) == 0)
        {
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
            ApiEnvelope<PollInfo> response;
            try
            {
                response = await _api.PollAsync(code, cancellationToken);
                failures = 0;
            }
            catch (ApiException ex)
            {
                // Transient network/server errors do not invalidate a user's
                // still-scannable QR code. Expiry or backend rejection does.
                failures++;
                CopyHint = failures >= 3
                    ? ex.Message
                    : "网络波动，正在继续等待确认…";
                continue;
            }
            // Code 0 means the backend rejected or expired the code, which ends this QR code at
            // once regardless of the countdown.
            if (response.Code == 0)
            {
                _countdown.Stop();
                SecondsLeft = 0;
                Stage = QrStage.Expired;
                StatusHint = string.IsNullOrWhiteSpace(response.Msg)
                    ? "二维码已失效，请重新获取"
                    : response.Msg;
                return;
            }
            if (response.Code == 1 && response.Data is { Status: var status }
                && string.Equals(status, "confirmed",
                    StringComparison.OrdinalIgnoreCase))
            {
                // Unlike the WeChat route, a confirmation without a token keeps polling until the
                // code expires.
                if (string.IsNullOrWhiteSpace(response.Data.Token))
                {
                    CopyHint = "授权响应缺少 token，请刷新二维码重试";
                    continue;
                }
                await CompleteLoginAsync(response.Data, "百度网盘");
                return;
            }
        }
    }
    private async Task CompleteLoginAsync(PollInfo login, string method)
    {
        // The first caller sets the latch from 0 to 1; any later confirmation, from either route,
        // returns here without effect.
        if (Interlocked.CompareExchange(
            ref _loginCompleted, 1, 0) != 0) return;
        _countdown.Stop();
        // These cancel the cycles that called this method. The 700 ms delay below takes no token,
        // so it still runs to the end.
        _baiduCycle?.Cancel();
        _wechatCycle?.Cancel();
        IsWechatWaiting = false;
        WechatButtonText = method == "微信" ? "微信登录成功" : "登录已完成";
        WechatHint = $"{method}已确认，正在进入迅盘";
        StatusHint = $"{method}已确认，正在进入…";
        Stage = QrStage.Confirmed;
        // The token goes to the API client before it is saved, so a failed save still leaves this
        // session logged in and only the hint reports the failure.
        _api.Token = login.Token;
        try
        {
            _tokenStore.Save(login.Token);
            CopyHint = "";
        }
        catch (Exception)
        {
            CopyHint = "登录成功，但凭据无法保存；下次启动需重新登录";
        }
        await Task.Delay(TimeSpan.FromMilliseconds(700));
        // LoggedIn is not raised if Stop was called during the delay.
        if (!_stopped) LoggedIn?.Invoke();
    }

    [RelayCommand]
    private void CopyLink()
    {
        if (string.IsNullOrWhiteSpace(AuthUrl))
        {
            CopyHint = "二维码尚未获取成功";
            return;
        }
        try
        {
            // Clipboard access can throw when another process holds the clipboard, which is why
            // this sits in a try block.
            Clipboard.SetText(AuthUrl);
            CopyHint = "授权链接已复制";
        }
        catch (Exception)
        {
            CopyHint = "复制失败，请稍后重试";
        }
    }
    /// <summary>
    /// Counts down only while waiting. At zero it marks the code expired and cancels the Baidu
    /// cycle, which ends PollBaiduAsync through its delay.
    /// </summary>
    private void OnCountdown(object? sender, EventArgs e)
    {
        if (Stage != QrStage.Waiting) return;
        SecondsLeft = Math.Max(0, SecondsLeft - 1);
        if (SecondsLeft <= 0)
        {
            _countdown.Stop();
            Stage = QrStage.Expired;
            StatusHint = "百度网盘二维码已过期";
            _baiduCycle?.Cancel();
        }
    }

    /// <summary>
    /// After this, both start methods return at once and LoggedIn is never raised. The sources are
    /// set to null after disposal, so later calls that cancel them do nothing.
    /// </summary>
    public void Stop()
    {
        _stopped = true;
        _countdown.Stop();
        _baiduCycle?.Cancel();
        _baiduCycle?.Dispose();
        _baiduCycle = null;
        _wechatCycle?.Cancel();
        _wechatCycle?.Dispose();
        _wechatCycle = null;
        _wechatQr.Dispose();
    }

    /// <summary>
    /// Draws the text as a PNG QR code with error-correction level Q, 10 pixels per module, dark
    /// modules on white and a quiet-zone border, and converts it to a BitmapImage.
    /// </summary>
    private static BitmapImage Render(string text)
    {
        using QRCodeGenerator generator = new();
        using QRCodeData data = generator.CreateQrCode(
            text, QRCodeGenerator.ECCLevel.Q);
        var png = new PngByteQRCode(data).GetGraphic(
            10,
            [16, 21, 28, 255],
            [255, 255, 255, 255],
            drawQuietZones: true);
        return Images.FromBytes(png);
    }
}
