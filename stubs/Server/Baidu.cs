// Stand-in for Baidu Netdisk's QR binding: QR codes, their images, the authorisation page and the phone's confirm.
using System.Net;
using ObneTix.App.Models;

namespace ObneTix.Stub;

static class Baidu
{
    const int Ttl = 120;

    public static void Map(WebApplication app, StubState s)
    {
        // With a valid token the code binds Baidu to that user; without, confirming it signs in a new user.
        app.MapGet("api/baidu/qrcode", (HttpRequest r) =>
        {
            var code = Api.Hex();
            lock (s.Gate) s.Codes[code] = new LoginCode(true, Api.Now.AddSeconds(Ttl), s.UserOf(r));
            return Api.Ok(new QrCodeInfo(code, AuthorizeUrl(r, code), Ttl, $"api/baidu/qrcode/{code}.png"));
        });

        app.MapGet("api/baidu/qrcode/{code}.png", (HttpRequest r, string code) =>
        {
            lock (s.Gate)
                if (!s.Codes.TryGetValue(code, out var c) || !c.Baidu) return Results.NotFound();
            return Api.Png(AuthorizeUrl(r, code));
        });

        app.MapGet("baidu/authorize", (string? code) =>
            Api.Html("百度网盘授权", $"<p>百度网盘授权（模拟页面），授权码 {WebUtility.HtmlEncode(code)}，请回到 ObneTix 等待确认</p>"));

        // The phone's confirm, for a tester or a test.
        app.MapPost("stub/baidu/confirm", (string? code) =>
        {
            lock (s.Gate)
            {
                if (code is null || !s.Codes.TryGetValue(code, out var c) || !c.Baidu || c.Expires <= Api.Now)
                    return Api.Fail("授权码不存在或已过期");
                if (c.Token is null)
                {
                    var u = c.BindTo ?? s.NewUser("百度用户", true);
                    u.BaiduBound = true;
                    c.Token = u.Token;
                }
                return Api.Ok();
            }
        });
    }

    static string AuthorizeUrl(HttpRequest r, string code) => $"{Api.Base(r)}baidu/authorize?code={code}";
}
