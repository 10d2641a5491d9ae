// Stand-in for the service's backend: builds the app, reads the options, holds the in-memory state and shared helpers.
using System.Security.Cryptography;
using System.Text.Json;
using ObneTix.App.Models;
using QRCoder;

namespace ObneTix.Stub;

/// <summary>Builds the stand-in app with every endpoint mapped; the caller starts it.</summary>
public static class StubServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        var s = new StubState(app.Configuration);

        app.MapGet("/", () => "ObneTix stand-in server");

        // Serves WeChat login codes and Baidu QR codes alike.
        app.MapGet("api/login/poll", (string? code) =>
        {
            lock (s.Gate)
            {
                if (code is null || !s.Codes.TryGetValue(code, out var c) || c.Expires <= Api.Now)
                    return Api.Fail("登录码已失效，请重新获取");
                return Api.Ok(new PollInfo(c.Token is null ? "waiting" : "confirmed", c.Token ?? ""));
            }
        });

        app.MapGet("api/user/profile", (HttpRequest r) =>
        {
            lock (s.Gate)
            {
                var u = s.UserOf(r);
                return u is null ? Api.Unauthorized() : Api.Ok(new UserProfile(u.Nickname, u.BaiduBound, u.Quota));
            }
        });

        Wechat.Map(app, s);
        Baidu.Map(app, s);
        Shares.Map(app, s);
        Shop.Map(app, s);
        return app;
    }
}

/// <summary>A signed-in user with their download quota and what they already paid for.</summary>
sealed class User(string nickname, bool baiduBound, long quota)
{
    public readonly string Nickname = nickname;
    public bool BaiduBound = baiduBound;
    public long Quota = quota;
    public readonly string Token = Api.Hex();
    public readonly HashSet<int> Claimed = [];
    public readonly HashSet<(int Task, int File)> Charged = [];
}

/// <summary>A sign-in code the app polls: a WeChat login code or a Baidu QR code.</summary>
sealed class LoginCode(bool baidu, DateTime expires, User? bindTo)
{
    public readonly bool Baidu = baidu;
    public readonly DateTime Expires = expires;
    public readonly User? BindTo = bindTo;
    public string? Token;
}

/// <summary>Options and all in-memory state; every access holds Gate.</summary>
sealed class StubState(IConfiguration c)
{
    public readonly Lock Gate = new();
    public readonly string? SharesDir = string.IsNullOrWhiteSpace(c["shares"]) ? null : Path.GetFullPath(c["shares"]!);
    public readonly int ListLimit = c.GetValue("list-limit", 100);
    public readonly long Quota = c.GetValue("quota", 1L << 30);
    public readonly int LinkTtl = c.GetValue("link-ttl", 300);
    public readonly string? UpdateZip = string.IsNullOrWhiteSpace(c["update"]) ? null : Path.GetFullPath(c["update"]!);
    public readonly string? UpdateVersion = c["update-version"]?.Trim();
    public readonly int UpdateEnforce = c.GetValue("update-enforce", 0);

    public readonly Dictionary<string, User> Users = [];          // by token
    public readonly Dictionary<string, LoginCode> Codes = [];     // WeChat login codes and Baidu codes
    public readonly Dictionary<string, QrSession> Sessions = [];  // WeChat QR page uuids
    public readonly Dictionary<string, string> AuthCodes = [];    // one-time auth code -> login code (state)
    public readonly Dictionary<string, int> TaskIds = [];         // share name -> task id
    public readonly Dictionary<int, List<SharedFile>> Tasks = []; // task id -> files of the latest listing
    public readonly Dictionary<string, DlLink> Links = [];
    public readonly Dictionary<string, Order> Orders = [];
    int _userCount;

    public User NewUser(string prefix, bool baiduBound)
    {
        var u = new User(prefix + ++_userCount, baiduBound, Quota);
        Users[u.Token] = u;
        return u;
    }

    /// <summary>The user of the request's token header; call under Gate.</summary>
    public User? UserOf(HttpRequest r) =>
        r.Headers["token"].ToString() is { Length: > 0 } t && Users.TryGetValue(t, out var u) ? u : null;

    /// <summary>UserOf, taking the lock itself.</summary>
    public User? Auth(HttpRequest r)
    {
        lock (Gate) return UserOf(r);
    }
}

/// <summary>Answer helpers shared by all endpoints.</summary>
static class Api
{
    public static DateTime Now => DateTime.UtcNow;

    public static IResult Ok<T>(T? data) where T : class => Results.Json(new ApiEnvelope<T>(1, "", data), ApiJson.Options);

    public static IResult Ok() => Ok<object>(null);

    public static IResult Fail(string msg, int code = 0) => Results.Json(new ApiEnvelope<object>(code, msg, null), ApiJson.Options);

    public static IResult Unauthorized() =>
        Results.Json(new ApiEnvelope<object>(401, "登录已失效，请重新登录", null), ApiJson.Options, statusCode: 401);

    public static IResult Html(string title, string body, int status = 200) => Results.Content(
        $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body>{body}</body></html>",
        "text/html; charset=utf-8", statusCode: status);

    public static IResult Png(string text) =>
        Results.Bytes(PngByteQRCodeHelper.GetQRCode(text, QRCodeGenerator.ECCLevel.M, 8), "image/png");

    public static string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}/";

    public static string Hex(int bytes = 16) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>The JSON body, or null when it is missing or malformed.</summary>
    public static async Task<T?> Body<T>(HttpRequest r) where T : class
    {
        try { return await r.ReadFromJsonAsync<T>(ApiJson.Options); }
        catch (Exception e) when (e is JsonException or InvalidOperationException or NotSupportedException) { return null; }
    }
}
