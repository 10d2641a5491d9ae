using System.Net;
using System.Net.Sockets;
using ObneTix.App.Models;
using ObneTix.App.Services;

namespace ObneTix.Tests;

public class SignInTests
{
    /// <summary>A WeChat login code and the QR that the window shows for it.</summary>
    private static async Task<(StubHost Host, ApiClient Api, WechatLoginInfo Login, WechatQrSession Session, WechatQrHandle Handle)> BeginWechatAsync()
    {
        var host = await StubHost.Shared;
        var api = host.Api();
        var login = (await api.GetWechatLoginAsync(default)).Data!;
        var session = new WechatQrSession(api.BaseUri);
        // The session opens the login URL's QR page and returns a handle with the page's uuid and
        // QR image.
        return (host, api, login, session, await session.BeginAsync(new Uri(login.Url), default));
    }

    [Fact]
    public async Task WechatQrSignInKeepsTokenAndBaiduQrBindsThatUser()
    {
        var (host, api, login, session, handle) = await BeginWechatAsync();
        using var _ = session;
        Assert.NotEmpty(handle.Image);
        Assert.Equal(WechatScanStage.Waiting, (await session.PollAsync(handle.Uuid, default)).Stage);

        await host.StubAsync("stub/wechat/scan?uuid=" + handle.Uuid);
        Assert.Equal(WechatScanStage.Scanned, (await session.PollAsync(handle.Uuid, default)).Stage);
        // A scan alone does not sign in; the login code stays waiting until confirmation.
        Assert.Equal("waiting", (await api.PollAsync(login.Code, default)).Data!.Status);

        await host.StubAsync("stub/wechat/confirm?uuid=" + handle.Uuid);
        var scan = await session.PollAsync(handle.Uuid, default);
        Assert.Equal(WechatScanStage.Confirmed, scan.Stage);
        // Passing the confirmed scan's code completes the callback, after which the login code
        // reads confirmed with a token.
        await session.ConfirmAsync(handle, scan.Code, default);
        var poll = (await api.PollAsync(login.Code, default)).Data!;
        Assert.Equal("confirmed", poll.Status);

        var store = new TokenStore(Path.Combine(StubHost.TempDir(), "token"));
        store.Save(poll.Token);
        // The token is saved to a temp file and read back before use, covering the store's round
        // trip.
        api.Token = store.Load();
        var profile = await api.GetProfileAsync(default);
        Assert.Equal(1, profile.Code);
        Assert.False(profile.Data!.BaiduBound);

        // The binding QR asked for with the token binds Baidu to the same user.
        var qr = (await api.GetQrCodeAsync(default)).Data!;
        Assert.NotEmpty(await api.GetQrImageAsync(qr.ImageUrl!, default));
        await host.StubAsync("stub/baidu/confirm?code=" + qr.Code);
        // Polling the Baidu code returns the same token, so no new user was created.
        Assert.Equal(poll.Token, (await api.PollAsync(qr.Code, default)).Data!.Token);
        Assert.True((await api.GetProfileAsync(default)).Data!.BaiduBound);

        store.Clear();
        Assert.Null(store.Load());
        // After Clear, Load gives null, and a client without a token gets 401.
        Assert.Equal(401, (await host.Api().GetProfileAsync(default)).Code);
    }

    [Fact]
    public async Task CancelledScanAndUnknownLoginCodeAreReported()
    {
        var (host, api, _, session, handle) = await BeginWechatAsync();
        using var _ = session;
        await host.StubAsync("stub/wechat/cancel?uuid=" + handle.Uuid);
        Assert.Equal(WechatScanStage.Cancelled, (await session.PollAsync(handle.Uuid, default)).Stage);

        var unknown = await api.PollAsync("no-such-code", default);
        // An unknown login code answers code 0 with a message.
        Assert.Equal(0, unknown.Code);
        Assert.False(string.IsNullOrWhiteSpace(unknown.Msg));
    }

    [Fact]
    public async Task SilentServerGivesApiExceptionWhileCallerCancellationStaysCancellation()
    {
        // A listener that accepts connections and never answers.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the system pick a free port, read back from LocalEndpoint.
        silent.Start();
        try
        {
            var baseUri = new Uri($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/");
            var impatient = new ApiClient(baseUri, new HttpClient { Timeout = TimeSpan.FromMilliseconds(300) });
            // When the HttpClient's own 300 ms timeout fires, the client reports an ApiException
            // with a message.
            var error = await Assert.ThrowsAsync<ApiException>(() => impatient.GetProfileAsync(default));
            Assert.False(string.IsNullOrWhiteSpace(error.Message));

            using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
            // Cancellation from the caller's token must surface as OperationCanceledException;
            // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new ApiClient(baseUri).GetProfileAsync(cancel.Token));
        }
        finally { silent.Stop(); }
    }
}
