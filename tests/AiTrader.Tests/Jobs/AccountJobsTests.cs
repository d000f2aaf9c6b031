/*
 * Runs the account flows end to end against a StandIn server started for each test, which has its
 * own state, clock and SMS codes, using the program's real clients and view models. Each test
 * signs up a fresh user with SignUpAsync, whose returned settings carry that user's token, and
 * checks results, error texts and what was persisted. The temporary directory holds settings
 * files, SQLite databases and prompt files. Dispose clears the SQLite connection pools before
 * deleting the directory, so pooled connections do not keep database files open. The session
 * collection serialises tests that watch session-ended notices.
 */
using AiTrader.Services;
using AiTrader.Services.Data;
using AiTrader.Tests.Server;
using AiTrader.ViewModels;
using AiTrader.ViewModels.AiLog;
using AiTrader.ViewModels.Auth;
using Microsoft.Data.Sqlite;

namespace AiTrader.Tests.Jobs;

/// <summary>
/// The account jobs as App.OnStartup, the login window and the account page join them, run against the
/// vendor-server stand-in: sign-in with the remembered password, password reset and change, the ledger,
/// the startup reminders, the broadcast inbox and the message centre, the default prompt download, and the
/// single instance.
/// </summary>
[Collection("session")]
public sealed class AccountJobsTests : IDisposable
{
    /// <summary>
    /// Every SignUpAsync user is created with this password; later logins and the
    /// wrong-current-password check rely on it.
    /// </summary>
    private const string Password = "pw-123456";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "aitrader-account-" + Guid.NewGuid().ToString("N"));

    public AccountJobsTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task UnpaidAccount_WrongPasswordActivationRenewalRechargeAndChargesAreRefused_ThenLogoutEndsTheSession()
    {
        await using var server = await StandIn.StartAsync();
        var settings = await server.SignUpAsync("alice", "13800000001");
        using var auth = new AuthApiClient(settings, new CredentialCrypto());

        // A failed login must leave the token saved at sign-up untouched.
        var token = settings.Auth.Token;
        Assert.Equal((false, null, "用户名或密码错误"), await auth.LoginAsync("alice", "wrong-password"));
        Assert.Equal(token, settings.Auth.Token);

        // A fresh account has no VIP, so billing reports it as not activated and automatic
        // analysis as not allowed.
        var billing = new BillingService(auth);
        Assert.True(await billing.RefreshAsync(force: true));
        Assert.False(billing.IsActivated);
        Assert.False(billing.CanAutoAnalyze);
        // Codes the server does not know are refused for both activation and renewal.
        Assert.False((await auth.ActivateAsync("ANY-CODE-123")).Ok);
        Assert.False((await auth.RenewVipAsync("ANY-CODE-123")).Ok);
        // A recharge order can be created without funds but stays Pending because nothing pays it,
        // and a charge against the empty balance fails with the server's balance text.
        var (created, order, _) = await auth.CreateRechargeAsync(10_000);
        Assert.True(created);
        Assert.Equal("Pending", await auth.GetRechargeStatusAsync(order!.OrderId));
        Assert.Equal((null, null, "余额不足，请先充值"), await auth.ChargeAsync("auto", "自动分析"));

        // After logout the old token is refused: the account read returns null and exactly one
        // session-expired notice is raised.
        var session = AiTrader.Tests.Clients.StubServer.WatchSession();
        await auth.LogoutAsync();
        Assert.Null(await auth.GetAccountAsync());
        Assert.Equal(["登录已失效，请重新登录"], session);
    }

    [Fact]
    public async Task Login_SavesTheSession_AndRemembersThePasswordOnlyWhereItCanBeProtected()
    {
        await using var server = await StandIn.StartAsync();
        await server.SignUpAsync("alice", "13800000031");
        var path = Path.Combine(_dir, "appsettings.json");
        // The file does not exist yet; later loads of the same path show what login persisted.
        var settings = AppSettings.Load(path);
        settings.Auth.BaseUrl = server.Url;
        using var auth = new AuthApiClient(settings, new CredentialCrypto());
        var login = new LoginViewModel(settings, auth);

        Assert.Equal((null, "请填写用户名或手机号"), await login.LoginAsync(" ", Password));
        Assert.Equal((null, "请填写密码"), await login.LoginAsync("alice", ""));
        // Signing in by phone number resolves to the same user name.
        var (result, error) = await login.LoginAsync("13800000031", Password);
        Assert.Null(error);
        Assert.Equal(("alice", false), (result!.Username, result.MustChangePassword));
        login.PersistRememberPassword(Password, rememberPassword: true);

        // The next start reads the saved file; the password comes back only where DPAPI protected it.
        var saved = AppSettings.Load(path);
        Assert.Equal((settings.Auth.Token, "alice", true), (saved.Auth.Token, saved.Auth.Username, saved.Auth.RememberPassword));
        var next = new LoginViewModel(saved, auth);
        Assert.Equal("alice", next.GetInitialUsername(null));
        // The password is expected back only on Windows, and a different user name never receives
        // the remembered password.
        Assert.Equal(OperatingSystem.IsWindows() ? Password : null, next.GetRememberedPassword(null));
        Assert.Equal(("bob", null), (next.GetInitialUsername("bob"), next.GetRememberedPassword("bob")));

        next.PersistRememberPassword(Password, rememberPassword: false);
        saved = AppSettings.Load(path);
        // Turning remembering off clears both the flag and the stored ciphertext, which becomes an
        // empty string.
        Assert.Equal((false, ""), (saved.Auth.RememberPassword, saved.Auth.EncryptedPassword));
    }

    [Fact]
    public async Task ForgottenPassword_IsResetBySms_ThenChanged_AndOnlyTheNewestSignsIn()
    {
        await using var server = await StandIn.StartAsync();
        using var auth = new AuthApiClient(await server.SignUpAsync("carol", "13800000032"), new CredentialCrypto());

        var reset = new PasswordResetViewModel(auth);
        // Sending to an unbound number fails. A successful send starts a cooldown of about 60
        // seconds, checked as 59 to 60 to allow for a tick.
        Assert.Equal((false, "该手机号未绑定账号"), await reset.SendCodeAsync("13800000039"));
        Assert.Equal((true, "验证码已发送"), await reset.SendCodeAsync("13800000032"));
        Assert.InRange(reset.CooldownRemainingSeconds, 59, 60);
        // Reads the code the server issued for the reset purpose and this phone number.
        var code = server.SmsCode("reset", "13800000032");
        // Validate returns null when the phone, the code and the two matching passwords all pass.
        Assert.Null(PasswordResetViewModel.Validate("13800000032", code, "reset-pw1", "reset-pw1"));
        Assert.Equal(("carol", null), await reset.ResetAsync("13800000032", code, "reset-pw1"));

        Assert.True((await auth.LoginAsync("carol", "reset-pw1")).Ok);
        var change = new ChangePasswordViewModel(auth);
        // Mismatched new passwords and a wrong current password are each refused with their own
        // text; after a successful change only the newest password signs in.
        Assert.Equal((false, "两次输入的新密码不一致"), await change.ChangePasswordAsync("reset-pw1", "new-pw22", "new-pw23"));
        Assert.Equal((false, "原密码错误"), await change.ChangePasswordAsync(Password, "new-pw22", "new-pw22"));
        Assert.Equal((true, null), await change.ChangePasswordAsync("reset-pw1", "new-pw22", "new-pw22"));
        Assert.False((await auth.LoginAsync("carol", "reset-pw1")).Ok);
        Assert.True((await auth.LoginAsync("carol", "new-pw22")).Ok);
    }

    [Fact]
    public async Task AccountPage_ReadsTheServersPrices_AndItsLedgerByPageTypeAndDate()
    {
        await using var server = await StandIn.StartAsync();
        using var auth = new AuthApiClient(await server.SignUpAsync("dave", "13800000033"), new CredentialCrypto());
        // The test's own call pays the account; the server's AI relay then bills a manual and an automatic call.
        server.State.SetAccount("dave", 1m, null);
        object[] ask = [new { role = "user", content = "行情如何" }];
        Assert.NotNull((await auth.ChatAsync("analyze", "manual", ask, null, null, default)).Content);
        // Advancing the server clock gives the two charges different times; the first ledger page
        // then shows the automatic charge.
        server.Clock.Now = server.Clock.Now.AddMinutes(1);
        Assert.NotNull((await auth.ChatAsync("ai1", "auto", ask, "json_object", null, default)).Content);

        var billing = new BillingService(auth);
        Assert.True(await billing.RefreshAsync(force: true));
        // 1.00 minus the 0.10 manual price and the 0.02 automatic price leaves 0.88.
        Assert.Equal((0.88m, 0.10m, 0.02m), (billing.Balance, billing.ManualAnalyzePrice, billing.AutoAnalyzePrice));

        // Page 1 with a page size of 1 holds one of two entries, so more remain and there are two
        // pages in all.
        var first = await auth.GetLedgerAsync(1, 1, null, null, "");
        Assert.Equal((true, 2), (first!.HasMore, first.TotalPages));
        Assert.Equal(("自动分析扣费", "自动分析", 0.88m), (LedgerDisplayText.Type(first.Items[0].Type),
            LedgerDisplayText.Note(first.Items[0].Note), first.Items[0].BalanceAfter));
        // Filtering by the type AnalyzeDeduct returns only the manual charge.
        var manual = await auth.GetLedgerAsync(1, 10, null, null, "AnalyzeDeduct");
        Assert.Equal("手动分析扣费", LedgerDisplayText.Type(Assert.Single(manual!.Items).Type));
        // A start date two days ahead excludes every entry.
        Assert.Empty((await auth.GetLedgerAsync(1, 10, DateTime.Today.AddDays(2), null, ""))!.Items);
    }

    [Fact]
    public async Task StartupReminders_OfferActivation_AndWarnOfExpiringSubscriptionsTheBalanceCannotRenew()
    {
        // Subscriptions bought on the stand-in's clock four weeks back run out two days from now.
        await using var server = await StandIn.StartAsync(DateTimeOffset.UtcNow.AddDays(-28));
        var settings = await server.SignUpAsync("erin", "13800000034");
        using var publisher = new CopyTradingApiClient(await server.SignUpAsync("pub", "13800000035"));
        // A second user publishes for MT5 account 5001, which gives erin exactly one publisher
        // card to subscribe to.
        await publisher.SetEnabledAsync(true, 5001);
        using var auth = new AuthApiClient(settings, new CredentialCrypto());
        using var copyApi = new CopyTradingApiClient(settings);
        var billing = new BillingService(auth);
        Assert.True(await billing.RefreshAsync(force: true));
        // Erin has no VIP yet, so the reminder offers activation.
        Assert.Equal(ActivationPromptKind.NotActivated, ActivationReminder.Decide(billing.Info!.VipExpiresAt, DateTime.UtcNow).Kind);

        // Gives erin a balance of 5 and a VIP that ends 30 hours from now, while the server clock
        // still runs four weeks behind.
        server.State.SetAccount("erin", 5m, DateTime.UtcNow.AddHours(30));
        var card = Assert.Single((await copyApi.GetPublisherCardsAsync(null, null, null, 50, null))!);
        Assert.Null((await copyApi.SubscribePublisherWithErrorAsync(card.PublisherCustomerId)).Error);
        // Bringing the clock to now makes the subscription bought four weeks earlier fall due in
        // two days.
        server.Clock.Now = DateTimeOffset.UtcNow;
        Assert.True((await auth.LoginAsync("erin", Password)).Ok);

        Assert.True(await billing.RefreshAsync(force: true));
        // A VIP with 30 hours left is reported as expiring in 2 days.
        Assert.Equal(new ActivationPrompt(ActivationPromptKind.Expiring, 2),
            ActivationReminder.Decide(billing.Info!.VipExpiresAt, DateTime.UtcNow));
        var expiring = await copyApi.GetExpiringPublisherSubscriptionsAsync();
        // The message names the publisher and the 100 still needed beyond the balance of 5.
        var reminder = CopySubscriptionReminder.LowBalanceMessage(expiring!, billing.Balance, DateTime.UtcNow);
        Assert.Contains("「pub」", reminder);
        Assert.Contains("还差 100 牛气值", reminder);
    }

    [Fact]
    public async Task DefaultPrompts_AreStoredUnderTheServersScope_Selected_AndAWithdrawnSelectionIsReported()
    {
        await using var server = await StandIn.StartAsync();
        var settings = await server.SignUpAsync("fay", "13800000036");
        var db = Path.Combine(_dir, "ai_logs.db");
        // EnsureCreated builds the schema in the new database file before PromptStore uses it, and
        // the using block disposes the context straight away.
        using (var ctx = new AppDbContext(db)) ctx.Database.EnsureCreated();
        // The store is scoped by user and server URL, so server defaults land under an account key
        // built from that URL.
        var prompts = new PromptStore(Path.Combine(_dir, "prompts"), "fay", db, settings.Auth.BaseUrl);
        using var api = new DefaultPromptApiClient(settings);

        // Applying the downloaded catalog stores one server-default set, reports an update that
        // carries its name, and selects it in settings.
        var update = prompts.ApplyCatalog(await api.DownloadAsync(CancellationToken.None), settings);
        var row = Assert.Single(prompts.ListSets());
        Assert.Equal(("ServerDefault", "@server-defaults:" + server.Url), (row.Kind, row.AccountKey));
        Assert.Equal(new PromptCatalogUpdate(true, false, row.Name), update);
        Assert.Equal(row.Id, settings.Trading.PromptSetPk);
        // A store for a different server URL sees none of these sets.
        Assert.Empty(new PromptStore(_dir, "fay", db, "http://127.0.0.1:1").ListSets());

        // An empty catalog withdraws the selected set: the update reports the withdrawal with no
        // name, and the selection resets to 0.
        Assert.Equal(new PromptCatalogUpdate(true, true, null), prompts.ApplyCatalog([], settings));
        Assert.Equal(0, settings.Trading.PromptSetPk);
    }

    [Fact]
    public async Task BroadcastInbox_ShowsTheServersMessages_AndAMessageMarkedReadStaysRead()
    {
        await using var server = await StandIn.StartAsync();
        using var auth = new AuthApiClient(await server.SignUpAsync("bob", "13800000037"), new CredentialCrypto());

        using var inbox = auth.CreateBroadcastInbox();
        await inbox.RefreshAsync();
        // The first message is expected to be pinned.
        Assert.NotNull(inbox.Messages[0].PinUntilUtc);
        var unread = inbox.Messages.First(m => !m.IsRead).Id;
        Assert.True(await inbox.MarkReadAsync(unread));
        // A second inbox reads the read state back from the server, not from the first inbox's
        // memory.
        using var again = auth.CreateBroadcastInbox();
        await again.RefreshAsync();
        Assert.True(again.Messages.Single(m => m.Id == unread).IsRead);
    }

    [Fact]
    public async Task MessageCentre_ShowsALocalNoticeUnread_AndMarkAllReadClearsIt()
    {
        // As App joins them, less the broadcast inbox (its changes reach the list through WPF's
        // Application, which can't start here): the store's changes are read back into the list.
        var local = new LocalMessageStore("eve", _dir);
        // Mark-all-read goes to the local store, whose Changed event then rebuilds the list.
        var messages = new MessageListViewModel(null, () => local.MarkAllRead());
        // Each change rebuilds every item from the store's recent messages, each with a callback
        // that marks only that message read.
        local.Changed += () => messages.UpdateLocalMessages(local.Recent().Select(m => new MessageItemViewModel(
            m.CreatedAtUtc, m.Type, m.Title, m.Body, false, false, () => local.MarkRead(m.Id))).ToArray());

        local.Add("warn", "MT5 已断开", "请重新连接");
        Assert.Contains(messages.Items, m => m.Title == "MT5 已断开");
        Assert.True(messages.HasUnread);
        messages.MarkAllReadCommand.Execute(null);
        // The unread flag may clear after Execute returns, so the test polls for it.
        await Poll.UntilAsync(() => !messages.HasUnread);
        Assert.DoesNotContain(messages.Items, m => m.Title == "MT5 已断开");
        // After marking all read the store's recent list is empty, which is why the notice also
        // drops out of the list.
        Assert.Empty(local.Recent());
    }

    [Fact]
    public void ProcessSlots_RefusesASecondInstance_UntilTheFirstCloses()
    {
        // Another thread stands in for the second process (the named mutex is owned per thread), and a
        // name of this run's own keeps other test runs on the machine out.
        var name = @"Global\AiTrader.Tests." + Guid.NewGuid().ToString("N");
        // Result blocks until that thread ends, and the slot is disposed on the same thread, so
        // anything it acquired is released by its owner.
        bool SecondLaunch() => Task.Factory.StartNew(() =>
        {
            using var slots = new ProcessSlots(name);
            return slots.TryAcquire();
        }, TaskCreationOptions.LongRunning).Result;

        // The first slot stays held on the test thread until Dispose, and only after that can the
        // second launch acquire.
        var first = new ProcessSlots(name);
        Assert.True(first.TryAcquire());
        Assert.False(SecondLaunch());
        first.Dispose();
        Assert.True(SecondLaunch());
    }
}
