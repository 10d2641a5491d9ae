/*
 * Runs the package purchase dialog. It loads packages from ApiClient into card view-models and
 * lets the user expand one card at a time. A free package is claimed directly. A paid package gets
 * an order and a QR code, then payment status is polled until it is paid, fails or expires. Load,
 * buy and claim share the _cycle token source, and each one calls StopCycle first so any earlier
 * request or poll loop ends by cancellation. A one-second timer counts SecondsLeft down beside a
 * two-second poll loop, and whichever reaches a final state first stops the timer and sets Stage.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObneTix.App.Models;
using ObneTix.App.Services;

namespace ObneTix.App.ViewModels;

/// <summary>
/// One package in the purchase list plus its expand/collapse state. Expansion is owned and driven
/// by <see cref="PurchaseViewModel"/>; the view just binds onto it.
/// </summary>
public sealed partial class PackageCardViewModel : ObservableObject
{
    public PackageCardViewModel(PackageInfo package) => Package = package;

    public PackageInfo Package { get; }

    /// <summary>
    /// Toggled only through PurchaseViewModel.CardClickAsync, which also collapses the previously
    /// open card.
    /// </summary>
    [ObservableProperty]
    private bool _expanded;
}

/// <summary>Drives the purchase wizard 套餐选择 → 微信扫码支付中 → 支付成功/失败 in place.</summary>
public sealed partial class PurchaseViewModel : ObservableObject
{
    public const bool ExpandOnClick = true;

    private readonly ApiClient _api;
    /// <summary>
    /// Started only once a QR code is shown; stopped by StopCycle, by a paid or failed status, or
    /// when the countdown reaches zero.
    /// </summary>
    private readonly DispatcherTimer _countdown = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Token source for the current load, order or claim. StopCycle cancels the old one before a
    /// new one replaces it, so a superseded request or poll loop ends by cancellation.
    /// </summary>
    private CancellationTokenSource? _cycle;
    /// <summary>
    /// Set by Stop and never cleared; checked after the 800 ms success pause so Paid is not raised
    /// for a dialog that is closing.
    /// </summary>
    private bool _stopped;

    public ObservableCollection<PackageCardViewModel> Cards { get; } = [];

    /// <summary>The currently expanded card; expanding another collapses it, so at most one
    /// card is open at a time.</summary>
    private PackageCardViewModel? _expandedCard;

    /// <summary>
    /// Changing the stage re-raises the derived visibility flags and Hint so their bindings
    /// refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsList), nameof(IsPaying), nameof(ShowBackToList), nameof(Hint))]
    private PurchaseStage _stage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Hint))]
    private string _statusHint = "";

    [ObservableProperty]
    private string _packageName = "";

    [ObservableProperty]
    private string _totalFee = "";

    [ObservableProperty]
    private BitmapImage? _qrImage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAlert))]
    private string _alert = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CountdownText))]
    private int _secondsLeft;

    [ObservableProperty]
    private bool _busy;

    /// <summary>Raised once payment is confirmed; the host closes the dialog and refreshes Home.</summary>
    public event Action? Paid;

    public PurchaseViewModel(ApiClient api)
    {
        _api = api;
        _countdown.Tick += OnCountdown;
        // Fire-and-forget call: LoadPackagesAsync catches its own errors and reports them through
        // StatusHint.
        _ = LoadPackagesAsync();
    }

    public bool ShowAlert => !string.IsNullOrEmpty(Alert);

    public bool IsList => Stage is PurchaseStage.Loading or PurchaseStage.List;

    public bool IsPaying => Stage is PurchaseStage.Paying or PurchaseStage.Paid or PurchaseStage.Failed;

    public bool ShowBackToList => Stage == PurchaseStage.Paying;

    /// <summary>
    /// Minutes and zero-padded seconds, e.g. 125 seconds gives "2:05" and 900 gives "15:00".
    /// </summary>
    public string CountdownText => $"{SecondsLeft / 60:0}:{SecondsLeft % 60:00}";

    /// <summary>
    /// A non-empty StatusHint wins; otherwise each stage has default text, so clearing StatusHint
    /// after a successful load shows the List prompt.
    /// </summary>
    public string Hint => !string.IsNullOrEmpty(StatusHint) ? StatusHint : Stage switch
    {
        PurchaseStage.Loading => "正在加载套餐…",
        PurchaseStage.List => "选择套餐后用微信扫码，支付成功立即到账",
        PurchaseStage.Paying => "请使用微信扫一扫完成支付",
        PurchaseStage.Paid => "支付成功，权益已到账",
        PurchaseStage.Failed => "支付失败，请重新下单",
        _ => "",
    };

    [RelayCommand]
    private async Task LoadPackagesAsync()
    {
        // Cancels any running order or poll before the list is rebuilt.
        StopCycle();
        _cycle = new CancellationTokenSource();
        var token = _cycle.Token;

        Stage = PurchaseStage.Loading;
        StatusHint = "正在加载套餐…";
        Cards.Clear();
        _expandedCard = null;
        QrImage = null;

        try
        {
            // Cancellation from this load's own token is swallowed quietly; any other exception
            // moves to List and shows its message.
            var envelope = await _api.GetPackagesAsync(token);
            // Code 1 means success; anything else returns to the list with the server message or a
            // default.
            if (envelope.Code != 1 || envelope.Data is null)
            {
                Stage = PurchaseStage.List;
                StatusHint = string.IsNullOrWhiteSpace(envelope.Msg) ? "加载套餐失败，请重试" : envelope.Msg;
                return;
            }

            // Packages with a non-positive Id are dropped; CardClickAsync and BuyAsync reject the
            // same case.
            foreach (var pkg in envelope.Data.Packages.Where(p => p.Id > 0))
            {
                Cards.Add(new PackageCardViewModel(pkg));
            }

            Stage = PurchaseStage.List;
            StatusHint = Cards.Count == 0 ? "暂无在售套餐" : "";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // superseded by another load / stopped
        }
        catch (ApiException ex)
        {
            Stage = PurchaseStage.List;
            StatusHint = ex.Message;
        }
        catch (Exception ex)
        {
            Stage = PurchaseStage.List;
            StatusHint = "加载套餐失败：" + ex.Message;
        }
    }

    [RelayCommand]
    private Task CardClickAsync(PackageCardViewModel? card)
    {
        // Ignored while Busy, so cards cannot be toggled while an order or claim is in progress.
        if (card is null || card.Package.Id <= 0 || Busy)
        {
            return Task.CompletedTask;
        }

        // Example: with A open, clicking B collapses A and opens B. Clicking B again closes it and
        // leaves _expandedCard null.
        if (_expandedCard is not null && !ReferenceEquals(_expandedCard, card))
        {
            _expandedCard.Expanded = false;
        }

        card.Expanded = !card.Expanded;
        _expandedCard = card.Expanded ? card : null;
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task BuyAsync(PackageInfo? package)
    {
        if (package is null || package.Id <= 0 || Busy)
        {
            return;
        }

        // A free package is "免费领取" and claims straight away — no QR/order/poll.
        if (package.IsFree)
        {
            await ClaimAsync(package);
            return;
        }

        StopCycle();
        _cycle = new CancellationTokenSource();
        var token = _cycle.Token;

        Busy = true;
        StatusHint = "正在下单…";
        QrImage = null;
        PackageName = package.Name;
        TotalFee = package.Price;

        try
        {
            var envelope = await _api.BuyPackageAsync(package.Id, token);
            // OutTradeNo is required because the poll loop looks up payment status by it.
            if (envelope.Code != 1 || envelope.Data is null || string.IsNullOrWhiteSpace(envelope.Data.OutTradeNo))
            {
                FailBuy(string.IsNullOrWhiteSpace(envelope.Msg) ? "下单失败，请重试" : envelope.Msg);
                return;
            }

            var order = envelope.Data;
            // Server-side order values are preferred, falling back to the package's own name and
            // price.
            PackageName = string.IsNullOrWhiteSpace(order.PackageName) ? package.Name : order.PackageName;
            TotalFee = string.IsNullOrWhiteSpace(order.TotalFee) ? package.Price : order.TotalFee;

            // A CodeUrl is rendered to a QR code locally; otherwise the image bytes are fetched
            // using Qrcode.
            if (!string.IsNullOrWhiteSpace(order.CodeUrl))
            {
                QrImage = Render(order.CodeUrl);
            }
            else if (!string.IsNullOrWhiteSpace(order.Qrcode))
            {
                QrImage = Decode(await _api.GetQrImageAsync(order.Qrcode, token));
            }
            else
            {
                FailBuy("下单成功但缺少二维码，请重试");
                return;
            }

            // A missing or non-positive expiry falls back to 900 seconds, shown as 15:00.
            SecondsLeft = order.ExpiresIn > 0 ? order.ExpiresIn : 900;
            Stage = PurchaseStage.Paying;
            StatusHint = "";
            _countdown.Start();

            // Awaiting the poll loop keeps Busy true for the whole paying phase; it ends on paid,
            // failed, expiry or cancellation.
            await PollLoopAsync(order.OutTradeNo, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // cancelled — order page already reset by the caller
        }
        catch (ApiException ex)
        {
            FailBuy(ex.Message);
        }
        catch (Exception ex)
        {
            FailBuy("下单失败：" + ex.Message);
        }
        finally
        {
            // Runs on every path, including cancellation from BackToList or expiry, so the cards
            // become clickable again.
            Busy = false;
        }
    }

    /// <summary>
    /// Claims a free package directly instead of generating a QR/order: call claim, surface msg,
    /// on success show 领取成功 and raise <see cref="Paid"/> so entitlements refresh.
    /// </summary>
    private async Task ClaimAsync(PackageInfo package)
    {
        StopCycle();
        _cycle = new CancellationTokenSource();
        var token = _cycle.Token;

        Busy = true;
        StatusHint = "正在领取…";
        QrImage = null;
        PackageName = package.Name;
        TotalFee = package.Price;

        try
        {
            var envelope = await _api.ClaimPackageAsync(package.Id, token);
            // Unlike an order, a claim needs no Data; only the code is checked.
            if (envelope.Code != 1)
            {
                FailBuy(string.IsNullOrWhiteSpace(envelope.Msg) ? "领取失败，请重试" : envelope.Msg);
                return;
            }

            Stage = PurchaseStage.Paid;
            StatusHint = "领取成功，权益已到账";
            // The pause lets the success message show first; cancellation during it throws into
            // the catch and skips Paid.
            await Task.Delay(TimeSpan.FromMilliseconds(800), token);
            if (!_stopped)
            {
                Paid?.Invoke();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // cancelled — order page already reset by the caller
        }
        catch (ApiException ex)
        {
            FailBuy(ex.Message);
        }
        catch (Exception ex)
        {
            FailBuy("领取失败：" + ex.Message);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// A failure shows its message and returns the dialog to the purchase list — nothing is upgraded.
    /// </summary>
    private void FailBuy(string message)
    {
        StatusHint = message;
        Stage = PurchaseStage.List;
    }

    [RelayCommand]
    private void BackToList()
    {
        // Cancelling the cycle makes the awaiting poll loop throw, and BuyAsync's finally then
        // clears Busy.
        StopCycle();
        QrImage = null;
        Stage = PurchaseStage.List;
        StatusHint = Cards.Count == 0 ? "暂无在售套餐" : "";
    }

    private async Task PollLoopAsync(string outTradeNo, CancellationToken cancellationToken)
    {
        var failures = 0;
        // Exits when the stage leaves Paying, as on expiry or back-to-list, or when the countdown
        // reaches zero.
        while (Stage == PurchaseStage.Paying && SecondsLeft > 0)
        {
            // Delay comes first, so the first status check happens two seconds after the QR code
            // appears; cancellation throws out to the caller's catch.
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);

            ApiEnvelope<PayStatus> envelope;
            try
            {
                envelope = await _api.GetPayStatusAsync(outTradeNo, cancellationToken);
                // Any successful response resets the count, so only three ApiExceptions in a row
                // surface a message; other exception types propagate to BuyAsync.
                failures = 0;
            }
            catch (ApiException ex)
            {
                if (++failures >= 3)
                {
                    StatusHint = ex.Message;
                }

                continue;
            }

            // A non-success envelope neither counts as a failure nor ends the loop.
            if (envelope.Code != 1 || envelope.Data is null)
            {
                continue;
            }

            // Statuses other than paid or failed, compared case-insensitively, keep the loop
            // polling.
            var status = envelope.Data.Status ?? "";
            if (string.Equals(status, "paid", StringComparison.OrdinalIgnoreCase))
            {
                _countdown.Stop();
                Stage = PurchaseStage.Paid;
                StatusHint = "";
                await Task.Delay(TimeSpan.FromMilliseconds(800), cancellationToken);
                if (!_stopped)
                {
                    Paid?.Invoke();
                }

                return;
            }

            if (string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase))
            {
                _countdown.Stop();
                Stage = PurchaseStage.Failed;
                StatusHint = "支付失败，请重新选择套餐";
                return;
            }
        }
    }

    private void OnCountdown(object? sender, EventArgs e)
    {
        if (Stage != PurchaseStage.Paying)
        {
            return;
        }

        // Clamped at zero so the displayed countdown never goes negative.
        SecondsLeft = Math.Max(0, SecondsLeft - 1);
        if (SecondsLeft > 0)
        {
            return;
        }

        // Expiry marks the order Failed and cancels the cycle, so the poll loop's pending delay
        // throws and BuyAsync exits.
        _countdown.Stop();
        Stage = PurchaseStage.Failed;
        StatusHint = "二维码已过期，请重新下单";
        _cycle?.Cancel();
    }

    public void Stop()
    {
        // Set before cancelling, so an in-flight success path that has already passed its delay
        // still sees it and skips Paid.
        _stopped = true;
        StopCycle();
    }

    private void StopCycle()
    {
        // Cancel must come before Dispose; nulling the field turns later cancel calls into no-ops.
        _countdown.Stop();
        _cycle?.Cancel();
        _cycle?.Dispose();
        _cycle = null;
    }

    private static BitmapImage Render(string text)
    {
        using var generator = new QRCoder.QRCodeGenerator();
        // ECC level Q; GetGraphic(10) draws each QR module as 10 pixels.
        using var data = generator.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.Q);
        return Decode(new QRCoder.PngByteQRCode(data).GetGraphic(10));
    }

    private static BitmapImage Decode(byte[] png)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the MemoryStream is not needed
        // afterward.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png);
        image.EndInit();
        // Freezing makes the bitmap immutable and usable from threads other than the one that
        // created it.
        image.Freeze();
        return image;
    }
}
