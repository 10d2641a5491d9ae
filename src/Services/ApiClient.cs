using System.Net.Http.Json;
using System.Text.Json;
using ObneTix.App.Models;

namespace ObneTix.App.Services;

/// <summary>
/// The service's JSON API. A caller's cancellation propagates as OperationCanceledException;
/// any other failure becomes an ApiException whose message the UI shows as it is.
/// </summary>
public sealed class ApiClient(Uri baseUri, HttpClient? http = null)
{
    private readonly HttpClient _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    public Uri BaseUri { get; } = baseUri;

    /// <summary>Sent in the token header when not blank.</summary>
    public string? Token { get; set; }

    public Task<ApiEnvelope<WechatLoginInfo>> GetWechatLoginAsync(CancellationToken ct) =>
        CallAsync<WechatLoginInfo>(HttpMethod.Get, "api/login/wechat", null, ct);

    /// <summary>Serves WeChat login codes and Baidu QR codes alike.</summary>
    public Task<ApiEnvelope<PollInfo>> PollAsync(string code, CancellationToken ct) =>
        CallAsync<PollInfo>(HttpMethod.Get, "api/login/poll?code=" + Uri.EscapeDataString(code), null, ct);

    /// <summary>With a token, the QR binds Baidu to the signed-in user.</summary>
    public Task<ApiEnvelope<QrCodeInfo>> GetQrCodeAsync(CancellationToken ct) =>
        CallAsync<QrCodeInfo>(HttpMethod.Get, "api/baidu/qrcode", null, ct);

    public Task<ApiEnvelope<UserProfile>> GetProfileAsync(CancellationToken ct) =>
        CallAsync<UserProfile>(HttpMethod.Get, "api/user/profile", null, ct);

    public Task<ApiEnvelope<ShareListing>> ParseShareAsync(string link, CancellationToken ct) =>
        CallAsync<ShareListing>(HttpMethod.Post, "api/share/parse", new { link }, ct);

    /// <summary>Code 402 when the download quota is short.</summary>
    public Task<ApiEnvelope<DownloadLink>> GetDownloadLinkAsync(int taskId, string fileId, CancellationToken ct) =>
        CallAsync<DownloadLink>(HttpMethod.Post, "api/share/link", new { task_id = taskId, file_id = fileId }, ct);

    public Task<ApiEnvelope<PackageList>> GetPackagesAsync(CancellationToken ct) =>
        CallAsync<PackageList>(HttpMethod.Get, "api/packages", null, ct);

    public Task<ApiEnvelope<OrderInfo>> BuyPackageAsync(int packageId, CancellationToken ct) =>
        CallAsync<OrderInfo>(HttpMethod.Post, "api/order/buy", new { package_id = packageId }, ct);

    public Task<ApiEnvelope<object>> ClaimPackageAsync(int packageId, CancellationToken ct) =>
        CallAsync<object>(HttpMethod.Post, "api/order/claim", new { package_id = packageId }, ct);

    public Task<ApiEnvelope<PayStatus>> GetPayStatusAsync(string outTradeNo, CancellationToken ct) =>
        CallAsync<PayStatus>(HttpMethod.Get, "api/order/status?out_trade_no=" + Uri.EscapeDataString(outTradeNo), null, ct);

    /// <summary>Data is null when the given version is current.</summary>
    public Task<ApiEnvelope<VersionInfo>> GetVersionAsync(string currentVersion, CancellationToken ct) =>
        CallAsync<VersionInfo>(HttpMethod.Get, "api/version?version=" + Uri.EscapeDataString(currentVersion), null, ct);

    /// <summary>Raw bytes of a QR image; url is absolute or relative to BaseUri.</summary>
    public async Task<byte[]> GetQrImageAsync(string url, CancellationToken ct)
    {
        using var response = await SendAsync(new HttpRequestMessage(HttpMethod.Get, Resolve(url)), ct);
        if (!response.IsSuccessStatusCode) throw new ApiException($"二维码图片加载失败（{(int)response.StatusCode}）");
        return await Read(() => response.Content.ReadAsByteArrayAsync(ct), ct);
    }

    private async Task<ApiEnvelope<T>> CallAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        var request = new HttpRequestMessage(method, Resolve(path));
        if (body is not null) request.Content = JsonContent.Create(body, options: ApiJson.Options);
        using var response = await SendAsync(request, ct);
        try
        {
            return await Read(() => response.Content.ReadFromJsonAsync<ApiEnvelope<T>>(ApiJson.Options, ct), ct)
                ?? throw new ApiException("服务器返回了空内容");
        }
        catch (JsonException ex) { throw new ApiException("服务器返回了无法识别的内容", ex); }
    }

    private Uri Resolve(string url) => new(BaseUri, url);

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        using (request)
        {
            if (!string.IsNullOrWhiteSpace(Token)) request.Headers.Add("token", Token);
            var response = await Read(() => _http.SendAsync(request, ct), ct);
            if ((int)response.StatusCode < 500) return response;
            response.Dispose();
            throw new ApiException($"服务器暂时不可用（{(int)response.StatusCode}），请稍后重试");
        }
    }

    /// <summary>Maps transport failures to ApiException, leaving the caller's own cancellation as it is.</summary>
    private static async Task<TResult> Read<TResult>(Func<Task<TResult>> call, CancellationToken ct)
    {
        try { return await call(); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (OperationCanceledException ex) { throw new ApiException("连接服务器超时，请稍后重试", ex); }
        catch (HttpRequestException ex) { throw new ApiException("无法连接服务器，请检查网络", ex); }
        catch (IOException ex) { throw new ApiException("网络连接中断，请稍后重试", ex); }
    }
}
