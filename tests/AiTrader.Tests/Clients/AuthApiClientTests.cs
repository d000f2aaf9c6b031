/*
 * Checks AuthApiClient's calls against StubServer: login, account reads, password change,
 * activation, VIP renewal, recharge orders and the streamed chat. Each test reads the recorded
 * requests to check method, path, authorization header and JSON body, and checks what the client
 * returns. The session tests re-arm the process-wide unauthorized notice with WatchSession and
 * count how often it fires. The "session" collection keeps them from running beside other tests
 * that watch the same notice.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using AiTrader.Services;

namespace AiTrader.Tests.Clients;

[Collection("session")]
public class AuthApiClientTests
{
    [Fact]
    public async Task Login_PostsTheCredentials_KeepsTheToken_AndARefusalIsNoSessionEnd()
    {
        var session = StubServer.WatchSession();
        // The stub answers according to the password in the posted body. The token is null, so the
        // client starts signed out.
        var (client, settings, server) = StubServer.Auth((req, body) =>
            JsonDocument.Parse(body).RootElement.GetProperty("password").GetString() == "right"
                ? StubServer.Json("""{"token":"T2","username":"alice","expiresAtUtc":"2030-01-01T00:00:00Z","mustChangePassword":true}""")
                : StubServer.Json("""{"error":"用户名或密码错误"}""", HttpStatusCode.Unauthorized), token: null);

        var (ok, result, error) = await client.LoginAsync("alice", "right");
        Assert.True(ok);
        Assert.Null(error);
        Assert.True(result!.MustChangePassword);
        // A successful login stores the returned token and username in the settings.
        Assert.Equal(("T2", "alice"), (settings.Auth.Token, settings.Auth.Username));
        var (request, body) = server.Requests[0];
        Assert.Equal((HttpMethod.Post, "http://server.test/api/auth/login"), (request.Method, request.RequestUri!.ToString()));
        // The login request carries no bearer header.
        Assert.Null(request.Headers.Authorization);
        Assert.Equal("alice", JsonDocument.Parse(body).RootElement.GetProperty("username").GetString());

        // The token is cleared so the next line can show that a failed login writes no token.
        settings.Auth.Token = "";
        (ok, result, error) = await client.LoginAsync("alice", "wrong");
        // A 401 on login returns the server's error text and does not fire the session notice.
        Assert.Equal((false, null, "用户名或密码错误"), (ok, result, error));
        Assert.Equal("", settings.Auth.Token);
        Assert.Empty(session);
    }

    [Fact]
    public async Task Account_IsReadWithTheBearer_And401EndsTheSession()
    {
        var session = StubServer.WatchSession();
        // The status is captured, so changing it later switches what every following request gets.
        var status = HttpStatusCode.OK;
        var (client, _, server) = StubServer.Auth((_, _) => StubServer.Json(
            """{"balance":-3.5,"vipExpiresAt":"2030-01-01T00:00:00Z","freeManualPerDay":3,"canSwitchDistributor":true}""", status));

        var info = await client.GetAccountAsync();
        // A negative balance is kept as it is.
        Assert.Equal(-3.5m, info!.Balance);
        // DateTime equality compares ticks only and ignores Kind, so this checks the calendar
        // moment.
        Assert.Equal(new DateTime(2030, 1, 1), info.VipExpiresAt);
        Assert.True(info.CanSwitchDistributor);
        var request = server.Requests[0].Request;
        Assert.Equal((HttpMethod.Get, "/api/account"), (request.Method, request.RequestUri!.AbsolutePath));
        Assert.Equal("Bearer T1", request.Headers.Authorization!.ToString());

        // From here every request gets 401. The account read returns null and fires the notice
        // once, and a password change reports the expired-login message.
        status = HttpStatusCode.Unauthorized;
        Assert.Null(await client.GetAccountAsync());
        Assert.Single(session);
        var (ok, changeError) = await client.ChangePasswordAsync("old1", "new1");
        Assert.False(ok);
        Assert.Equal("登录已失效，请重新登录", changeError);
    }

    [Fact]
    public async Task ActivationAndRecharge_CarryOnlyTheServersAnswer()
    {
        // Answers depend on the request path. The last arm answers the recharge status query.
        var (client, _, server) = StubServer.Auth((req, _) => req.RequestUri!.AbsolutePath switch
        {
            "/api/account/activate" => StubServer.Json("""{"error":"激活码无效或已使用"}""", HttpStatusCode.BadRequest),
            "/api/account/renew" => StubServer.Json("""{"vipExpiresAt":"2030-02-01T00:00:00Z"}"""),
            "/api/recharge" => StubServer.Json("""{"orderId":"R1","payUrl":"https://pay.test/R1","expiresAtUtc":"2030-01-01T00:05:00Z"}"""),
            _ => StubServer.Json("""{"status":"Paid"}"""),
        });

        // A refused activation returns the server's error and no date.
        Assert.Equal((false, (DateTime?)null, "激活码无效或已使用"), await client.ActivateAsync("BAD"));
        // The activation body contains only the code.
        Assert.Equal("""{"code":"BAD"}""", server.Requests[0].Body);
        var (ok, expires, _) = await client.RenewVipAsync("GOOD");
        Assert.True(ok);
        Assert.Equal(new DateTime(2030, 2, 1), expires);

        var (created, order, _) = await client.CreateRechargeAsync(5000);
        Assert.True(created);
        Assert.Equal(("R1", "https://pay.test/R1"), (order!.OrderId, order.PayUrl));
        // Index 2 is the recharge order, after activation and renewal. The amount goes out in fen,
        // so 5000 means 50 yuan.
        Assert.Equal("""{"amountFen":5000}""", server.Requests[2].Body);
        Assert.Equal("Paid", await client.GetRechargeStatusAsync("R1"));
        Assert.Equal("/api/recharge/R1", server.Requests[3].Request.RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task ChatStream_HandsOnEachPieceAsItArrives_AndACutStreamIsAnError()
    {
        // A server-sent event stream: each data event carries a delta, and [DONE] ends the stream.
        var stream = "data: {\"delta\":\"多\"}\n\ndata: {\"delta\":\"头\"}\n\ndata: [DONE]\n\n";
        var (client, _, server) = StubServer.Auth((_, _) => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(stream, Encoding.UTF8, "text/event-stream"),
        });
        var pieces = new List<string>();

        var (content, error) = await client.ChatStreamAsync("analyze", "manual", [new { role = "user", content = "hi" }],
            null, "note", pieces.Add, CancellationToken.None);
        // The callback receives each delta in order, and the returned content joins them.
        Assert.Equal(("多头", (string?)null), (content, error));
        Assert.Equal(new[] { "多", "头" }, pieces);
        var (request, body) = server.Requests[0];
        Assert.Equal("/api/ai/chat/stream", request.RequestUri!.AbsolutePath);
        var sent = JsonDocument.Parse(body).RootElement;
        Assert.Equal(("analyze", "manual", "hi"), (sent.GetProperty("role").GetString(), sent.GetProperty("kind").GetString(),
            sent.GetProperty("messages")[0].GetProperty("content").GetString()));

        // A stream that ends without [DONE] gives null content and an error.
        stream = "data: {\"delta\":\"多\"}\n\n";
        (content, error) = await client.ChatStreamAsync("analyze", "manual", [], null, null, _ => { }, CancellationToken.None);
        Assert.Null(content);
        Assert.NotNull(error);
        // An error event's text becomes the returned error.
        stream = "data: {\"error\":\"余额不足\"}\n\n";
        Assert.Equal((null, "余额不足"),
            await client.ChatStreamAsync("analyze", "manual", [], null, null, _ => { }, CancellationToken.None));
    }
}
