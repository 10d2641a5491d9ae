extern alias stub;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using ObneTix.App.Models;
using ObneTix.App.Services;
using stub::ObneTix.Stub;

namespace ObneTix.Tests;

/// <summary>
/// The stand-in server run in-process on a free port, with one share "demo" of three files
/// (a.bin 384 KB, sub/b.bin 256 KB, c.txt 1 KB). Shared is one such server for the whole run.
/// </summary>
public sealed class StubHost : IAsyncDisposable
{
    private static readonly Lazy<Task<StubHost>> SharedHost = new(() => StartAsync());
    private readonly WebApplication _app;

    private StubHost(WebApplication app, string sharesDir)
    {
        _app = app;
        SharesDir = sharesDir;
        BaseUri = new Uri(app.Urls.First().TrimEnd('/') + "/");
    }

    public static Task<StubHost> Shared => SharedHost.Value;
    public Uri BaseUri { get; }
    public string SharesDir { get; }
    public string ShareLink => BaseUri + "s/demo";
    public HttpClient Http { get; } = new();

    public static async Task<StubHost> StartAsync(params string[] args)
    {
        var shares = TempDir();
        var demo = Directory.CreateDirectory(Path.Combine(shares, "demo", "sub")).Parent!.FullName;
        foreach (var (name, size) in new[] { ("a.bin", 384 * 1024), ("sub/b.bin", 256 * 1024), ("c.txt", 1024) })
            File.WriteAllBytes(Path.Combine(demo, name), Random.Shared.GetItems<byte>(Enumerable.Range(0, 256).Select(i => (byte)i).ToArray(), size));
        var app = StubServer.Create(["--urls", "http://127.0.0.1:0", "--shares", shares, .. args]);
        await app.StartAsync();
        return new StubHost(app, shares);
    }

    public static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "obnetix-" + Guid.NewGuid().ToString("N"))).FullName;

    public ApiClient Api(string? token = null) => new(BaseUri) { Token = token };

    /// <summary>Calls a stand-in-only endpoint, as the phone or the payer would.</summary>
    public async Task<ApiEnvelope<object>> StubAsync(string pathAndQuery)
    {
        using var response = await Http.PostAsync(new Uri(BaseUri, pathAndQuery), null);
        return (await response.Content.ReadFromJsonAsync<ApiEnvelope<object>>(ApiJson.Options))!;
    }

    /// <summary>A new user signed in by a confirmed Baidu QR.</summary>
    public async Task<ApiClient> SignInAsync()
    {
        var api = Api();
        var qr = (await api.GetQrCodeAsync(default)).Data!;
        await StubAsync("stub/baidu/confirm?code=" + qr.Code);
        api.Token = (await api.PollAsync(qr.Code, default)).Data!.Token;
        return api;
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await _app.DisposeAsync();
    }
}
