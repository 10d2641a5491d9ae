using System.Text.Json;
using System.Text.RegularExpressions;

namespace ObneTix.App.Services;

public enum WechatScanStage { Waiting, Scanned, Confirmed, Cancelled, Expired }

/// <summary>Code is the authorisation code that comes with Confirmed.</summary>
public sealed record WechatScanResult(WechatScanStage Stage, string Code);

/// <summary>One QR shown in the window, and where its confirmation goes.</summary>
public sealed record WechatQrHandle(string Uuid, byte[] Image, Uri RedirectUri, string State);

/// <summary>
/// Shows the WeChat QR-connect page's QR inside the window: reads the page, fetches its QR
/// image, relays the scan status and, once confirmed, calls the redirect as a browser would.
/// </summary>
public sealed partial class WechatQrSession(Uri baseUri) : IDisposable
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    [GeneratedRegex(@"/connect/qrcode/([A-Za-z0-9_\-]+)")]
    private static partial Regex QrPath();

    public async Task<WechatQrHandle> BeginAsync(Uri loginUri, CancellationToken ct)
    {
        var query = System.Web.HttpUtility.ParseQueryString(loginUri.Query);
        if (!Uri.TryCreate(query["redirect_uri"], UriKind.Absolute, out var redirectUri))
            throw new ApiException("微信登录地址缺少回调");
        var page = await _http.GetStringAsync(loginUri, ct);
        var match = QrPath().Match(page);
        if (!match.Success) throw new ApiException("微信登录页中没有二维码");
        var image = await _http.GetByteArrayAsync(new Uri(loginUri, match.Value), ct);
        return new WechatQrHandle(match.Groups[1].Value, image, redirectUri, query["state"] ?? "");
    }

    public async Task<WechatScanResult> PollAsync(string uuid, CancellationToken ct)
    {
        var json = await _http.GetStringAsync(new Uri(baseUri, "api/login/wechat/scan?uuid=" + Uri.EscapeDataString(uuid)), ct);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var code = root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString()! : "";
        var stage = root.GetProperty("errcode").GetInt32() switch
        {
            405 => WechatScanStage.Confirmed,
            404 => WechatScanStage.Scanned,
            403 => WechatScanStage.Cancelled,
            402 => WechatScanStage.Expired,
            _ => WechatScanStage.Waiting
        };
        return new WechatScanResult(stage, code);
    }

    /// <summary>Calls redirect_uri?code=…&amp;state=… so the server learns of the confirmation.</summary>
    public async Task ConfirmAsync(WechatQrHandle handle, string code, CancellationToken ct)
    {
        var separator = string.IsNullOrEmpty(handle.RedirectUri.Query) ? "?" : "&";
        var target = new Uri(handle.RedirectUri.AbsoluteUri + separator
            + "code=" + Uri.EscapeDataString(code) + "&state=" + Uri.EscapeDataString(handle.State));
        using var response = await _http.GetAsync(target, ct);
        response.EnsureSuccessStatusCode();
    }

    public void Dispose() => _http.Dispose();
}
