/*
 * Drives PhoneBindingViewModel against a stub auth server that answers the code path and every
 * other path differently, and that records each request. Replacing a bound phone demands the
 * current password, which is then sent with both the code request and the binding. A first binding
 * sends currentPassword as null and shows the server's error text.
 */
using System.Net;
using System.Text.Json;
using AiTrader.Services;
using AiTrader.Tests.Clients;
using AiTrader.ViewModels.Auth;

namespace AiTrader.Tests.ViewModels;

public class PhoneBindingTests
{
    [Fact]
    public async Task ReplacingAPhone_NeedsTheCurrentPassword_AndSendsItWithCodeAndBinding()
    {
        var (client, _, server) = StubServer.Auth((req, _) => req.RequestUri!.AbsolutePath == "/api/auth/phone/code"
            ? StubServer.Json("""{"message":"验证码已发送","cooldownSeconds":60}""")
            : StubServer.Json("{}"));
        var vm = new PhoneBindingViewModel(client, replacing: true);

        Assert.True(vm.RequiresPassword);
        // Local checks run first: a missing password is reported before the code is looked at, and
        // a 5-digit code fails once a password is given.
        Assert.Equal("请输入当前密码", vm.ValidateRequest("13800000000", ""));
        Assert.Equal("请输入当前密码", (await vm.SaveAsync("13800000000", "123456", null)).Message);
        Assert.Equal((false, "请输入 6 位短信验证码"), await vm.SaveAsync("13800000000", "12345", "pw1234"));
        // Failed validation sends nothing, so the stub has no requests yet.
        Assert.Empty(server.Requests);
        Assert.Null(vm.ValidateRequest("13800000000", "pw1234"));

        Assert.Equal((true, "验证码已发送"), await vm.SendCodeAsync("13800000000", "pw1234"));
        // The reply's cooldownSeconds of 60 starts the countdown, and the range allows for a
        // second passing.
        Assert.InRange(vm.CooldownRemainingSeconds, 59, 60);
        Assert.Equal((true, "手机号已重置"), await vm.SaveAsync("13800000000", "123456", "pw1234"));

        var (codeRequest, codeBody) = server.Requests[0];
        // The code request carries the signed-in bearer token T1 and the current password.
        Assert.Equal("Bearer T1", codeRequest.Headers.Authorization!.ToString());
        Assert.Equal("pw1234", JsonDocument.Parse(codeBody).RootElement.GetProperty("currentPassword").GetString());
        var (bindRequest, bindBody) = server.Requests[1];
        Assert.Equal((HttpMethod.Post, "/api/auth/phone"), (bindRequest.Method, bindRequest.RequestUri!.AbsolutePath));
        var bound = JsonDocument.Parse(bindBody).RootElement;
        Assert.Equal(("13800000000", "123456", "pw1234"), (bound.GetProperty("phone").GetString(),
            bound.GetProperty("smsCode").GetString(), bound.GetProperty("currentPassword").GetString()));
    }

    [Fact]
    public async Task AFirstBinding_SendsNoPassword_AndShowsTheServersRefusal()
    {
        var (client, _, server) = StubServer.Auth((req, _) => req.RequestUri!.AbsolutePath == "/api/auth/phone/code"
            ? StubServer.Json("""{"message":"验证码已发送"}""")
            : StubServer.Json("""{"error":"该手机号已绑定其他账号"}""", HttpStatusCode.Conflict));
        var vm = new PhoneBindingViewModel(client, replacing: false);

        Assert.False(vm.RequiresPassword);
        Assert.Null(vm.ValidateRequest("13800000000", null));
        // A number starting with 2 fails the format check.
        Assert.Equal("手机号格式不正确，请输入 1 开头的 11 位数字，可加 +86 前缀", vm.ValidateRequest("23800000000", null));

        Assert.Equal((true, "验证码已发送"), await vm.SendCodeAsync("13800000000", "typed"));
        // This reply had no cooldownSeconds, so no countdown runs.
        Assert.Equal(0, vm.CooldownRemainingSeconds);
        // The error text of the 409 reply becomes the message.
        Assert.Equal((false, "该手机号已绑定其他账号"), await vm.SaveAsync("13800000000", "123456", "typed"));

        // The typed password is ignored when not replacing, so each body carries currentPassword
        // as JSON null.
        foreach (var (_, body) in server.Requests)
            Assert.Equal(JsonValueKind.Null, JsonDocument.Parse(body).RootElement.GetProperty("currentPassword").ValueKind);
    }
}
