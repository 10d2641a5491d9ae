namespace ObneTix.Tests;

public class PurchaseTests
{
    private const long GiB = 1L << 30;

    [Fact]
    public async Task PaidOrderRaisesQuotaByItsPackage()
    {
        var host = await StubHost.Shared;
        var api = await host.SignInAsync();
        // Single throws unless the list holds exactly one paid package.
        var paid = (await api.GetPackagesAsync(default)).Data!.Packages.Single(p => !p.IsFree);
        var before = (await api.GetProfileAsync(default)).Data!.Quota;

        var order = (await api.BuyPackageAsync(paid.Id, default)).Data!;
        Assert.False(string.IsNullOrWhiteSpace(order.CodeUrl));
        Assert.Equal("pending", (await api.GetPayStatusAsync(order.OutTradeNo, default)).Data!.Status);

        await host.StubAsync($"stub/pay?out_trade_no={order.OutTradeNo}&status=paid");
        Assert.Equal("paid", (await api.GetPayStatusAsync(order.OutTradeNo, default)).Data!.Status);
        // Quota rises by 10 GiB, 10 times 2^30 bytes.
        Assert.Equal(before + 10 * GiB, (await api.GetProfileAsync(default)).Data!.Quota);
    }

    [Fact]
    public async Task FreePackageIsClaimedOnce()
    {
        var api = await (await StubHost.Shared).SignInAsync();
        var free = (await api.GetPackagesAsync(default)).Data!.Packages.Single(p => p.IsFree);
        var before = (await api.GetProfileAsync(default)).Data!.Quota;

        Assert.Equal(1, (await api.ClaimPackageAsync(free.Id, default)).Code);
        Assert.Equal(before + GiB, (await api.GetProfileAsync(default)).Data!.Quota);

        var again = await api.ClaimPackageAsync(free.Id, default);
        // A second claim answers code 0 with a non-empty message.
        Assert.Equal(0, again.Code);
        Assert.False(string.IsNullOrWhiteSpace(again.Msg));
    }

    [Fact]
    public async Task FailedPaymentReadsFailedAndBuyingNeedsSignIn()
    {
        var host = await StubHost.Shared;
        var api = await host.SignInAsync();
        var order = (await api.BuyPackageAsync(2, default)).Data!;
        await host.StubAsync($"stub/pay?out_trade_no={order.OutTradeNo}&status=failed");
        Assert.Equal("failed", (await api.GetPayStatusAsync(order.OutTradeNo, default)).Data!.Status);

        // host.Api() gives a client with no token.
        Assert.Equal(401, (await host.Api().BuyPackageAsync(2, default)).Code);
    }
}
