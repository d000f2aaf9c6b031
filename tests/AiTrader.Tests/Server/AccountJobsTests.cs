using AiTrader.Services;
using AiTrader.Tests.Clients;

namespace AiTrader.Tests.Server;

/// <summary>Sign-up, sign-in, billing, news and messages, run with the program's clients against the stand-in.</summary>
[Collection("session")]
public class AccountJobsTests
{
    [Fact]
    public async Task SignedUpAccount_StaysUnpaid_AndActivationRechargeAndChargesAreRefused()
    {
        await using var server = await StandIn.StartAsync();
        var settings = await server.SignUpAsync("alice", "13800000001");
        using var auth = new AuthApiClient(settings, new CredentialCrypto());

        var token = settings.Auth.Token;
        Assert.Equal((false, null, "用户名或密码错误"), await auth.LoginAsync("alice", "wrong-password"));
        Assert.Equal(token, settings.Auth.Token);

        var billing = new BillingService(auth);
        Assert.True(await billing.RefreshAsync(force: true));
        Assert.Equal((0m, null), (billing.Balance, billing.Info!.VipExpiresAt));
        Assert.False(billing.IsActivated);
        Assert.False(billing.CanAutoAnalyze);

        var activation = await auth.ActivateAsync("ANY-CODE-123");
        Assert.False(activation.Ok);
        Assert.Null(activation.VipExpiresAt);
        Assert.NotNull(activation.Error);
        Assert.False((await auth.RenewVipAsync("ANY-CODE-123")).Ok);
        var (created, order, _) = await auth.CreateRechargeAsync(10_000);
        Assert.True(created);
        Assert.Equal("Pending", await auth.GetRechargeStatusAsync(order!.OrderId));
        Assert.Equal((null, null, "余额不足，请先充值"), await auth.ChargeAsync("auto", "自动分析"));

        var session = StubServer.WatchSession();
        await auth.LogoutAsync();
        Assert.Null(await auth.GetAccountAsync());
        Assert.Equal(["登录已失效，请重新登录"], session);
    }

    [Fact]
    public async Task News_AndBroadcastMessages_AreReadAndMarkedRead()
    {
        await using var server = await StandIn.StartAsync();
        var settings = await server.SignUpAsync("bob", "13800000002");
        using var news = new NewsApiClient(settings);
        using var auth = new AuthApiClient(settings, new CredentialCrypto());

        var items = await news.GetNewsAsync(1);
        Assert.Single(items);
        Assert.True(items[0].PublishedAtUtc >= (await news.GetNewsAsync()).Max(n => n.PublishedAtUtc));

        using var inbox = auth.CreateBroadcastInbox();
        await inbox.RefreshAsync();
        Assert.NotNull(inbox.Messages[0].PinUntilUtc);
        var unread = inbox.Messages.First(m => !m.IsRead).Id;
        Assert.True(await inbox.MarkReadAsync(unread));
        using var again = auth.CreateBroadcastInbox();
        await again.RefreshAsync();
        Assert.True(again.Messages.Single(m => m.Id == unread).IsRead);
    }
}
