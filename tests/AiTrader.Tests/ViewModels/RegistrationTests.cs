/*
 * Tests the registration flow's view-model logic: form and code-request validation, the slider
 * puzzle, and the two HTTP calls behind sending a code and registering. The form check and the
 * code-request check are static and run without a client. The last test queues canned server
 * answers that are handed out one per request in order, so each request index lines up with its
 * answer.
 */
using System.Net;
using System.Text.Json;
using AiTrader.Services;
using AiTrader.Tests.Clients;
using AiTrader.ViewModels.Auth;

namespace AiTrader.Tests.ViewModels;

public class RegistrationTests
{
    [Fact]
    public void Form_ReportsTheFirstBrokenRule_AndTheCodeRequestNeedsPhoneAndSixDigitInvite()
    {
        // The defaults pass every rule, so each later call breaks exactly one field and expects
        // that rule's message.
        string? Check(string username = "alice01", string password = "abc123", string confirmation = "abc123",
            string email = "a@b.cn", string phone = "+8613800000000", string invite = "123456", string sms = "654321") =>
            RegisterViewModel.ValidateForm(username, "Alice", password, confirmation, email, phone, invite, sms);

        Assert.Null(Check());
        Assert.Equal("用户名只能包含英文和数字", Check(username: "alice_01"));
        Assert.Equal("用户名至少 3 个字符", Check(username: "al"));
        Assert.Equal("密码不能为纯数字或纯英文，请混合使用", Check(password: "123456", confirmation: "123456"));
        Assert.Equal("两次输入的密码不一致", Check(confirmation: "abc124"));
        Assert.Equal("邮箱格式不正确", Check(email: "a@b"));
        // Phone wording belongs to RegistrationPhoneValidator, so the expected value is whatever
        // it returns for the same input.
        Assert.Equal(RegistrationPhoneValidator.Validate("8613800000000"), Check(phone: "8613800000000"));
        Assert.Equal("请联系管理员获取邀请码", Check(invite: ""));
        Assert.Equal("邀请码必须是 6 位数字", Check(invite: "12345a"));
        Assert.Equal("请输入 6 位短信验证码", Check(sms: "65432"));

        Assert.Null(RegisterViewModel.ValidateCodeRequest("13800000000", "123456"));
        Assert.Equal("请填写手机号", RegisterViewModel.ValidateCodeRequest(" ", "123456"));
        // A seven-digit invite is rejected just like a non-numeric one.
        Assert.Equal("请填写 6 位数字邀请码", RegisterViewModel.ValidateCodeRequest("13800000000", "1234567"));
    }

    [Fact]
    public void Puzzle_PassesOnlyWithinFourPixelsOfTheNotch()
    {
        var puzzle = new RegistrationPuzzle();
        // The notch is placed somewhere inside these bounds on each construction, so only ranges
        // can be asserted.
        Assert.InRange(puzzle.TargetX, 96, 404);
        Assert.InRange(puzzle.TargetY, 28, 138);

        // Five pixels past the target fails and sends the slider back to 0.
        puzzle.MoveTo(puzzle.TargetX + 5);
        Assert.False(puzzle.Complete());
        Assert.Equal(0, puzzle.Position);

        // Four pixels short is within tolerance, and the slider snaps onto TargetX.
        puzzle.MoveTo(puzzle.TargetX - 4);
        Assert.True(puzzle.Complete());
        Assert.Equal(puzzle.TargetX, puzzle.Position);

        // Moves past the track are clamped to Travel.
        puzzle.MoveTo(10_000);
        Assert.Equal(RegistrationPuzzle.Travel, puzzle.Position);
        puzzle.Refresh();
        Assert.Equal((0d, false), (puzzle.Position, puzzle.Passed));
    }

    [Fact]
    public async Task SendCode_KeepsTheServersCooldownEvenOnARefusal_AndRegisterSendsEachField()
    {
        var answers = new Queue<HttpResponseMessage>(new[]
        {
            StubServer.Json("""{"message":"验证码已发送","cooldownSeconds":60}"""),
            StubServer.Json("""{"error":"发送过于频繁","cooldownSeconds":30}""", HttpStatusCode.TooManyRequests),
            StubServer.Json("""{"message":"注册成功"}"""),
            StubServer.Json("""{"error":"短信验证码错误"}""", HttpStatusCode.BadRequest),
        });
        var (client, _, server) = StubServer.Auth((_, _) => answers.Dequeue(), token: "");
        var vm = new RegisterViewModel(client);
        Assert.Equal(0, vm.CooldownRemainingSeconds);

        Assert.Equal((true, (string?)null), await vm.SendCodeAsync("13800000000", "123456"));
        // The range allows a second to tick away between the reply and the read.
        Assert.InRange(vm.CooldownRemainingSeconds, 59, 60);
        var (request, body) = server.Requests[0];
        Assert.Equal((HttpMethod.Post, "/api/auth/register/code"), (request.Method, request.RequestUri!.AbsolutePath));
        Assert.Null(request.Headers.Authorization);
        var sent = JsonDocument.Parse(body).RootElement;
        Assert.Equal(("13800000000", "123456"), (sent.GetProperty("phone").GetString(), sent.GetProperty("inviteCode").GetString()));

        // The 429 refusal still replaces the 60-second cooldown with the server's 30.
        Assert.Equal((false, "发送过于频繁"), await vm.SendCodeAsync("13800000000", "123456"));
        Assert.InRange(vm.CooldownRemainingSeconds, 29, 30);

        Assert.Equal((true, (string?)null),
            await vm.RegisterAsync("alice01", "Alice", "abc123", "a@b.cn", "13800000000", "123456", "654321"));
        // Index 2 is the register call, because index 1 was the refused code request.
        sent = JsonDocument.Parse(server.Requests[2].Body).RootElement;
        Assert.Equal("/api/auth/register", server.Requests[2].Request.RequestUri!.AbsolutePath);
        Assert.Equal(("alice01", "Alice", "abc123", "654321"), (sent.GetProperty("username").GetString(),
            sent.GetProperty("nickname").GetString(), sent.GetProperty("password").GetString(), sent.GetProperty("smsCode").GetString()));

        // The 400 body's error text is returned as the failure message.
        Assert.Equal((false, "短信验证码错误"),
            await vm.RegisterAsync("alice01", "Alice", "abc123", "a@b.cn", "13800000000", "123456", "000000"));
    }
}
