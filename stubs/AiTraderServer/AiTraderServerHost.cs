// Stands in for the vendor's HTTP server: an ASP.NET Core minimal API on 127.0.0.1 serving the
// paths AiTrader's clients call (Services/*ApiClient.cs, ServerClients.cs, NewsApiClient.cs,
// BroadcastInbox.cs). This file: the host, sign-in, account, billing, inbox, news, prompts,
// support contact and account config; the other files add sync, market data, copy trading and AI.
using System.Globalization;
using System.Text.Json.Nodes;

namespace AiTraderServer;

public static class AiTraderServerHost
{
    public const string DefaultUrls = "http://127.0.0.1:5080";

    /// <summary>Builds the server for tests and other in-process use; "http://127.0.0.1:0" picks a
    /// free port (read it from <c>app.Urls</c> after start). SMS codes go to <paramref name="smsOut"/>
    /// (the console by default); <paramref name="clock"/> drives the market data.</summary>
    public static WebApplication Build(string urls, TextWriter? smsOut = null, TimeProvider? clock = null) =>
        Build(["--urls", urls], smsOut, clock);

    public static WebApplication Build(string[] args, TextWriter? smsOut = null, TimeProvider? clock = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrls);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var state = new ServerState(clock ?? TimeProvider.System, smsOut ?? Console.Out);
        builder.Services.AddSingleton(state);
        var app = builder.Build();

        var open = app.MapGroup("");
        var auth = app.MapGroup("").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            User? user = null;
            lock (state.Sync)
                if (header.StartsWith("Bearer ", StringComparison.Ordinal)
                    && state.Tokens.TryGetValue(header[7..].Trim(), out var session) && session.ExpiresAtUtc > state.Now)
                    user = session.User;
            if (user is null) return Error("登录已失效，请重新登录", 401);
            context.HttpContext.Items["user"] = user;
            return await next(context);
        });
        MapAccount(open, auth, state);
        SyncRoutes.Map(auth, state);
        MarketRoutes.Map(open, auth, state);
        CopyRoutes.Map(auth, state);
        AiRelay.Map(auth, state);
        return app;
    }

    internal static IResult Error(string message, int status = 400) => Results.Json(new { error = message }, statusCode: status);

    internal static User Me(HttpContext context) => (User)context.Items["user"]!;

    private sealed record LoginBody(string? Username, string? Password);
    private sealed record CodeBody(string? Phone, string? InviteCode, string? CurrentPassword);
    private sealed record RegisterBody(string? Username, string? Password, string? Nickname, string? Email, string? Phone,
        string? InviteCode, string? SmsCode);
    private sealed record ResetBody(string? Phone, string? SmsCode, string? NewPassword);
    private sealed record ResetRequestBody(string? Username, string? Contact, string? Reason);
    private sealed record PasswordBody(string? OldPassword, string? NewPassword);
    private sealed record BindBody(string? Phone, string? SmsCode, string? CurrentPassword);
    private sealed record ChargeBody(string? Kind, string? Note);
    private sealed record RechargeBody(long AmountFen);

    private static void MapAccount(RouteGroupBuilder open, RouteGroupBuilder auth, ServerState s)
    {
        IResult Code(string purpose, string? phone, Func<string?>? refusal = null)
        {
            if (string.IsNullOrWhiteSpace(phone)) return Error("请输入手机号");
            if (refusal?.Invoke() is { } error) return Error(error);
            return s.SendCode(purpose, phone) is { } wait
                ? Results.Json(new { error = $"请 {wait} 秒后再试", cooldownSeconds = wait }, statusCode: 429)
                : Results.Json(new { message = "验证码已发送", cooldownSeconds = 60 });
        }

        open.MapPost("/api/auth/login", (LoginBody b) =>
        {
            lock (s.Sync)
            {
                var user = s.FindUser(b.Username);
                if (user is null || user.Password != b.Password) return Error("用户名或密码错误", 401);
                var token = s.NewToken(user);
                return Results.Json(new { token, username = user.Name, expiresAtUtc = s.Tokens[token].ExpiresAtUtc, mustChangePassword = false });
            }
        });
        auth.MapPost("/api/auth/logout", (HttpContext c) =>
        {
            var token = c.Request.Headers.Authorization.ToString()[7..].Trim();
            lock (s.Sync) s.Tokens.Remove(token);
            return Results.Json(new { message = "已退出" });
        });
        open.MapPost("/api/auth/register/code", (CodeBody b) =>
        {
            lock (s.Sync) return Code("register", b.Phone, () => s.Users.Any(u => u.Phone == b.Phone) ? "该手机号已注册" : null);
        });
        open.MapPost("/api/auth/register", (RegisterBody b) =>
        {
            lock (s.Sync)
            {
                if (string.IsNullOrWhiteSpace(b.Username) || string.IsNullOrWhiteSpace(b.Password)) return Error("请填写用户名和密码");
                if (s.FindUser(b.Username) is not null) return Error("用户名已存在");
                if (!s.TakeCode("register", b.Phone, b.SmsCode)) return Error("验证码错误或已过期");
                s.Users.Add(new User(s.Users.Count + 1, b.Username.Trim(), b.Password)
                {
                    Nickname = string.IsNullOrWhiteSpace(b.Nickname) ? b.Username.Trim() : b.Nickname,
                    Phone = b.Phone!, PhoneBound = true,
                });
                return Results.Json(new { message = "注册成功" });
            }
        });
        open.MapPost("/api/auth/password-reset/code", (CodeBody b) =>
        {
            lock (s.Sync) return Code("reset", b.Phone, () => s.Users.Any(u => u.PhoneBound && u.Phone == b.Phone) ? null : "该手机号未绑定账号");
        });
        open.MapPost("/api/auth/password-reset", (ResetBody b) =>
        {
            lock (s.Sync)
            {
                if (string.IsNullOrWhiteSpace(b.NewPassword)) return Error("请输入新密码");
                var user = s.Users.FirstOrDefault(u => u.PhoneBound && u.Phone == b.Phone);
                if (user is null || !s.TakeCode("reset", b.Phone, b.SmsCode)) return Error("验证码错误或已过期");
                user.Password = b.NewPassword;
                return Results.Json(new { username = user.Name });
            }
        });
        open.MapPost("/api/auth/password-reset/request", (ResetRequestBody b) =>
        {
            lock (s.Sync)
            {
                if (s.FindUser(b.Username) is null) return Error("用户不存在");
                s.ResetRequests.Add((b.Username!, b.Contact, b.Reason));
                return Results.Json(new { message = "已提交，管理员审核后会联系你" });
            }
        });
        auth.MapPost("/api/auth/change-password", (PasswordBody b, HttpContext c) =>
        {
            lock (s.Sync)
            {
                var me = Me(c);
                if (me.Password != b.OldPassword) return Error("原密码错误");
                if (string.IsNullOrWhiteSpace(b.NewPassword)) return Error("请输入新密码");
                me.Password = b.NewPassword;
                return Results.Json(new { message = "密码已修改" });
            }
        });
        auth.MapGet("/api/auth/phone", (HttpContext c) => Results.Json(new { bound = Me(c).PhoneBound }));
        auth.MapPost("/api/auth/phone/code", (CodeBody b, HttpContext c) =>
        {
            lock (s.Sync)
            {
                var me = Me(c);
                return Code("bind", b.Phone, () => me.PhoneBound && me.Password != b.CurrentPassword ? "当前密码错误"
                    : s.Users.Any(u => u != me && u.PhoneBound && u.Phone == b.Phone) ? "该手机号已绑定其他账号" : null);
            }
        });
        auth.MapPost("/api/auth/phone", (BindBody b, HttpContext c) =>
        {
            lock (s.Sync)
            {
                var me = Me(c);
                if (me.PhoneBound && me.Password != b.CurrentPassword) return Error("当前密码错误");
                if (!s.TakeCode("bind", b.Phone, b.SmsCode)) return Error("验证码错误或已过期");
                (me.Phone, me.PhoneBound) = (b.Phone!, true);
                return Results.Json(new { message = "手机号已绑定" });
            }
        });

        auth.MapGet("/api/account", (HttpContext c) =>
        {
            lock (s.Sync)
            {
                var me = Me(c);
                return Results.Json(new
                {
                    balance = me.Balance, vipExpiresAt = me.VipExpiresAt,
                    autoAnalyzePrice = ServerState.AutoAnalyzePrice, manualAnalyzePrice = ServerState.ManualAnalyzePrice,
                    promptGeneratePrice = ServerState.PromptGeneratePrice, promptRevisionPrice = ServerState.PromptRevisionPrice,
                    freeManualPerDay = ServerState.FreeManualPerDay, freeManualUsedToday = 0,
                    autoAnalyzeDebtLimit = 0m, canSwitchDistributor = false,
                });
            }
        });
        auth.MapGet("/api/account/ledger", (HttpContext c, int page, int pageSize, string? type, DateTime? start, DateTime? end) =>
        {
            lock (s.Sync)
            {
                pageSize = Math.Clamp(pageSize, 1, 200);
                var items = Me(c).Ledger
                    .Where(e => string.IsNullOrEmpty(type) || e.Type == type)
                    .Where(e => (start is null || e.CreatedAt >= start.Value.ToUniversalTime()) && (end is null || e.CreatedAt <= end.Value.ToUniversalTime()))
                    .OrderByDescending(e => e.CreatedAt).ToList();
                var pages = (items.Count + pageSize - 1) / pageSize;
                return Results.Json(new { items = items.Skip((Math.Max(page, 1) - 1) * pageSize).Take(pageSize), hasMore = page < pages, totalPages = pages });
            }
        });
        auth.MapPost("/api/billing/charge", (ChargeBody b, HttpContext c) =>
        {
            lock (s.Sync)
            {
                var me = Me(c);
                return s.TryChargeAi(me, b.Kind ?? "", b.Note)
                    ? Results.Json(new { balance = me.Balance, credentials = (object?)null })
                    : Error("余额不足，请先充值", 402);
            }
        });
        // Activation and renewal codes: the stand-in holds none, so every code is refused.
        auth.MapPost("/api/account/activate", () => Error("激活码无效或已被使用"));
        auth.MapPost("/api/account/renew", () => Error("续费码无效或已被使用"));
        // Recharge orders are created but no payment reaches the stand-in, so they never become paid.
        auth.MapPost("/api/recharge", (RechargeBody b, HttpContext c) =>
        {
            if (b.AmountFen <= 0) return Error("充值金额无效");
            lock (s.Sync)
            {
                var id = "R" + (s.Orders.Count + 1).ToString("D6", CultureInfo.InvariantCulture);
                s.Orders[id] = (Me(c), s.Now.AddMinutes(15));
                var payUrl = $"{c.Request.Scheme}://{c.Request.Host}/api/recharge/{id}";
                return Results.Json(new { orderId = id, payUrl, expiresAtUtc = s.Orders[id].ExpiresAtUtc });
            }
        });
        auth.MapGet("/api/recharge/{orderId}", (string orderId, HttpContext c) =>
        {
            lock (s.Sync)
                return s.Orders.TryGetValue(orderId, out var order) && order.User == Me(c)
                    ? Results.Json(new { status = s.Now < order.ExpiresAtUtc ? "Pending" : "Expired" })
                    : Error("订单不存在", 404);
        });
        open.MapGet("/api/support/contact", () => Results.Json(new { weChat = s.Seed.SupportWeChat }));
        // The signed-in check of the route is what a heartbeat needs; nothing reads its time.
        auth.MapPost("/api/customer/heartbeat", () => Results.Json(new { ok = true }));

        auth.MapGet("/api/inbox", (HttpContext c) =>
        {
            lock (s.Sync)
                return Results.Json(s.Seed.Messages.Select(m =>
                    new AiTrader.Protocol.BroadcastMessageDto(m.Id, m.Title, m.Body, m.SentAtUtc, m.PinUntilUtc, Me(c).ReadMessages.Contains(m.Id))).ToArray());
        });
        auth.MapPost("/api/inbox/{id:long}/read", (long id, HttpContext c) =>
        {
            if (s.Seed.Messages.All(m => m.Id != id)) return Error("消息不存在", 404);
            lock (s.Sync) Me(c).ReadMessages.Add(id);
            return Results.Json(new { ok = true });
        });
        auth.MapGet("/api/news", (int? limit) => Results.Json(s.Seed.News
            .OrderByDescending(n => (DateTime)n["publishedAtUtc"]!).Take(Math.Clamp(limit ?? 50, 1, 500))));
        auth.MapGet("/api/prompts/defaults", () => Results.Json(s.Seed.DefaultPrompts.OrderBy(p => p.SortOrder)));

        auth.MapGet("/api/account-config/{login:long}/meta", (long login, HttpContext c) =>
        {
            lock (s.Sync) return Results.Json(ConfigReply(s.Account(Me(c), login), withConfig: false));
        });
        auth.MapGet("/api/account-config/{login:long}", (long login, HttpContext c) =>
        {
            lock (s.Sync) return Results.Json(ConfigReply(s.Account(Me(c), login), withConfig: true));
        });
        auth.MapPut("/api/account-config/{login:long}", (long login, JsonObject config, HttpContext c) =>
        {
            if ((long?)config["Mt5Login"] != login) return Error("配置所属账号与地址不符");
            lock (s.Sync)
            {
                var account = s.Account(Me(c), login);
                account.Config = config;
                account.ConfigVersion++;
                account.ConfigUpdatedAtUtc = s.Now;
                return Results.Json(ConfigReply(account, withConfig: false));
            }
        });
    }

    private static object ConfigReply(Mt5Account a, bool withConfig) => withConfig
        ? new { exists = a.Config is not null, version = a.ConfigVersion, updatedAtUtc = a.ConfigUpdatedAtUtc, config = a.Config }
        : new { exists = a.Config is not null, version = a.ConfigVersion, updatedAtUtc = a.ConfigUpdatedAtUtc };
}
