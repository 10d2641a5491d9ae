// Stand-in for the WeChat sign-in pages (QR-connect page, QR image, scan status, the phone's actions) and the backend's WeChat login.
using System.Text.Json;
using ObneTix.App.Models;

namespace ObneTix.Stub;

/// <summary>A WeChat QR-connect page session; Stage is the errcode its poll sees.</summary>
sealed class QrSession(string redirectUri, string state, DateTime expires)
{
    public readonly string RedirectUri = redirectUri;
    public readonly string State = state;
    public readonly DateTime Expires = expires;
    public int Stage = 408;
    public string? AuthCode;
}

/// <summary>What the QR page's poll answers (not an envelope).</summary>
sealed record ScanStatus(int Errcode, string Code);

static class Wechat
{
    const int Ttl = 300;

    public static void Map(WebApplication app, StubState s)
    {
        app.MapGet("api/login/wechat", (HttpRequest r) =>
        {
            var code = Api.Hex();
            lock (s.Gate) s.Codes[code] = new LoginCode(false, Api.Now.AddSeconds(Ttl), null);
            var b = Api.Base(r);
            var url = $"{b}connect/qrconnect?redirect_uri={Uri.EscapeDataString(b + "api/login/wechat/callback")}&state={code}";
            return Api.Ok(new WechatLoginInfo(code, url, Ttl));
        });

        app.MapGet("connect/qrconnect", (string? redirect_uri, string? state) =>
        {
            if (string.IsNullOrEmpty(redirect_uri) || string.IsNullOrEmpty(state))
                return Api.Html("微信登录", "<p>参数错误</p>", 400);
            var uuid = Api.Hex();
            lock (s.Gate) s.Sessions[uuid] = new QrSession(redirect_uri, state, Api.Now.AddSeconds(Ttl));
            // JSON string literals escape '<' and '>', so they are safe inside <script>.
            var script = $$"""
                var r={{JsonSerializer.Serialize(redirect_uri)}},st={{JsonSerializer.Serialize(state)}},e=document.getElementById("s");
                setInterval(function(){fetch("/api/login/wechat/scan?uuid={{uuid}}").then(function(x){return x.json()}).then(function(j){
                if(j.errcode==404)e.textContent="已扫码，请在手机上确认";
                else if(j.errcode==403)e.textContent="已取消登录";
                else if(j.errcode==402)e.textContent="二维码已过期，请刷新";
                else if(j.errcode==405)location.href=r+(r.indexOf("?")<0?"?":"&")+"code="+encodeURIComponent(j.code)+"&state="+encodeURIComponent(st);
                })},2000);
                """;
            return Api.Html("微信登录",
                $"<p>请使用微信扫描二维码登录</p><img src=\"/connect/qrcode/{uuid}\" alt=\"二维码\"><p id=\"s\">等待扫码</p><script>{script}</script>");
        });

        app.MapGet("connect/qrcode/{uuid}", (string uuid) =>
        {
            lock (s.Gate)
                if (!s.Sessions.ContainsKey(uuid)) return Results.NotFound();
            return Api.Png($"obnetix-stub-wechat:{uuid}");
        });

        app.MapGet("api/login/wechat/scan", (string? uuid) =>
        {
            lock (s.Gate)
            {
                var q = Live(s, uuid);
                var status = q is null ? new ScanStatus(402, "") : new ScanStatus(q.Stage, q.Stage == 405 ? q.AuthCode! : "");
                return Results.Json(status, ApiJson.Options);
            }
        });

        // The phone's actions, for a tester or a test.
        foreach (var (action, stage) in new[] { ("scan", 404), ("confirm", 405), ("cancel", 403) })
            app.MapPost($"stub/wechat/{action}", (string? uuid) =>
            {
                lock (s.Gate)
                {
                    var q = Live(s, uuid);
                    if (q is null) return Api.Fail("二维码不存在或已过期");
                    if (q.Stage is 403 or 405) return Api.Fail("二维码已使用");
                    q.Stage = stage;
                    if (stage == 405)
                    {
                        q.AuthCode = Api.Hex();
                        s.AuthCodes[q.AuthCode] = q.State;
                    }
                    return Api.Ok();
                }
            });

        // Where the browser lands after confirming: the auth code is one-time and must match the login code.
        app.MapGet("api/login/wechat/callback", (string? code, string? state) =>
        {
            lock (s.Gate)
            {
                if (code is not null && s.AuthCodes.TryGetValue(code, out var st) && st == state
                    && s.Codes.TryGetValue(st, out var lc) && !lc.Baidu && lc.Expires > Api.Now)
                {
                    s.AuthCodes.Remove(code);
                    lc.Token = s.NewUser("微信用户", false).Token;
                    return Api.Html("登录成功", "<p>登录成功，可以回到 ObneTix</p>");
                }
            }
            return Api.Html("登录失败", "<p>登录失败</p>", 400);
        });
    }

    /// <summary>The uuid's session while it lives; call under Gate.</summary>
    static QrSession? Live(StubState s, string? uuid) =>
        uuid is not null && s.Sessions.TryGetValue(uuid, out var q) && q.Expires > Api.Now ? q : null;
}
