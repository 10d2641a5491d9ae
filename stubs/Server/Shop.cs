// Stand-in for the service's backend (packages, orders, free claims) and the payment provider (stub/pay).
using Microsoft.AspNetCore.Mvc;
using ObneTix.App.Models;

namespace ObneTix.Stub;

sealed record Package(PackageInfo Info, long Adds);

/// <summary>An order stays pending until stub/pay marks it paid or failed.</summary>
sealed class Order(User user, Package package, DateTime expires)
{
    public readonly User User = user;
    public readonly Package Package = package;
    public readonly DateTime Expires = expires;
    public string Status = "pending";
}

sealed record PackageBody(int PackageId);

static class Shop
{
    const int OrderTtl = 900;

    static readonly Package[] Packages =
    [
        new(new PackageInfo(1, "免费体验包", "0.00", true, "新用户免费领取一次，增加 1 GB 下载额度"), 1L << 30),
        new(new PackageInfo(2, "10 GB 流量包", "9.90", false, "增加 10 GB 下载额度，长期有效"), 10L << 30),
    ];

    public static void Map(WebApplication app, StubState s)
    {
        app.MapGet("api/packages", () => Api.Ok(new PackageList(Packages.Select(p => p.Info).ToList())));

        app.MapPost("api/order/buy", async (HttpRequest r) =>
        {
            var u = s.Auth(r);
            if (u is null) return Api.Unauthorized();
            var p = Find((await Api.Body<PackageBody>(r))?.PackageId);
            if (p is null) return Api.Fail("套餐不存在");
            if (p.Info.IsFree) return Api.Fail("免费套餐请直接领取");
            var no = $"T{DateTime.UtcNow.Ticks}{Random.Shared.Next(1000, 10000)}";
            lock (s.Gate) s.Orders[no] = new Order(u, p, Api.Now.AddSeconds(OrderTtl));
            return Api.Ok(new OrderInfo(no, p.Info.Name, p.Info.Price, $"weixin://wxpay/bizpayurl?pr={no}", null, OrderTtl));
        });

        app.MapGet("api/order/status", (HttpRequest r, [FromQuery(Name = "out_trade_no")] string? no) =>
        {
            lock (s.Gate)
            {
                var u = s.UserOf(r);
                if (u is null) return Api.Unauthorized();
                if (no is null || !s.Orders.TryGetValue(no, out var o) || o.User != u) return Api.Fail("订单不存在");
                if (o.Status == "pending" && o.Expires <= Api.Now) return Api.Fail("订单已过期");
                return Api.Ok(new PayStatus(o.Status));
            }
        });

        // The payment provider's verdict, for a tester or a test acting as the payer.
        app.MapPost("stub/pay", ([FromQuery(Name = "out_trade_no")] string? no, string? status) =>
        {
            if (status is not ("paid" or "failed")) return Api.Fail("status 只能是 paid 或 failed");
            lock (s.Gate)
            {
                if (no is null || !s.Orders.TryGetValue(no, out var o) || o.Status != "pending" || o.Expires <= Api.Now)
                    return Api.Fail("订单不存在、已过期或已处理");
                o.Status = status;
                if (status == "paid") o.User.Quota += o.Package.Adds;
                return Api.Ok();
            }
        });

        app.MapPost("api/order/claim", async (HttpRequest r) =>
        {
            var u = s.Auth(r);
            if (u is null) return Api.Unauthorized();
            var p = Find((await Api.Body<PackageBody>(r))?.PackageId);
            if (p is null) return Api.Fail("套餐不存在");
            if (!p.Info.IsFree) return Api.Fail("该套餐需要付费购买");
            lock (s.Gate)
            {
                if (!u.Claimed.Add(p.Info.Id)) return Api.Fail("免费套餐每个账号只能领取一次");
                u.Quota += p.Adds;
            }
            return Api.Ok();
        });
    }

    static Package? Find(int? id) => Packages.FirstOrDefault(p => p.Info.Id == id);
}
