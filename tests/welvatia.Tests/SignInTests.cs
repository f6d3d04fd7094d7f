/*
 * Tests the LoginService sign-in paths against the stub server started by StubFixture: SMS code,
 * app QR scan, WeChat OAuth code and guest login. Each test uses its own phone number, so accounts
 * made on the server do not collide. The app-scan and guest tests also drive the server through
 * its __test endpoints. The guest test writes a saved session before it signs in, so it must clear
 * that session when it ends.
 */
using System.Net.Http.Json;
using welvatia.Services;
using Xunit;

namespace welvatia.Tests;

public class SignInTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own LoginService.
    /// </summary>
    private readonly LoginService _service = new();

    [Fact]
    public async Task SmsLoginWithTheSentCodeGivesAnAccount()
    {
        // The returned code is passed straight back, so this passes only if the service hands over
        // the code the server issued.
        var code = await _service.SendAuthCodeAsync("13800000001");
        var user = await _service.LoginBySmsAsync("13800000001", code);

        Assert.True(user.UserId > 0);
        // A GuestId of 0 is what marks an account sign-in rather than a guest one in these
        // assertions.
        Assert.Equal(0, user.GuestId);
        Assert.Equal("13800000001", user.Telephone);
        Assert.NotEmpty(user.Sid);
    }

    [Fact]
    public async Task WrongSmsCodeIsRefusedWithTheServersMessage()
    {
        await _service.SendAuthCodeAsync("13800000002");

        // The service must turn the server's refusal into InvalidOperationException and keep the
        // server's text unchanged as the message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.LoginBySmsAsync("13800000002", "000000"));
        Assert.Equal("验证码错误或已失效。", error.Message);
    }

    [Fact]
    public async Task AppScanIsPendingUntilTheScanIsConfirmed()
    {
        var qr = await _service.CreateAppScanQrAsync();
        // Before confirmation the query returns null rather than throwing, which lets a caller
        // poll it.
        Assert.Null(await _service.QueryAppScanLoginAsync(qr.SceneId));

        // Acts as the phone confirming the scan. The status code is not checked, so a failed
        // confirm shows up as a null user two lines down.
        using var confirm = await StubFixture.Http.PostAsJsonAsync(
            StubFixture.BaseUrl + "__test/app-scan/confirm", new { senceId = qr.SceneId, phone = "13800000003" });
        var user = await _service.QueryAppScanLoginAsync(qr.SceneId);

        Assert.Equal("13800000003", user!.Telephone);
        Assert.Equal(0, user.GuestId);
    }

    [Fact]
    public async Task WeChatCodeSignsInAnAccountWithASession()
    {
        var user = await _service.LoginByWeChatOAuthCodeAsync("wechat-code-1");

        Assert.True(user.UserId > 0);
        Assert.Equal(0, user.GuestId);
        Assert.NotEmpty(user.Sid);
    }

    [Fact]
    public async Task GuestIsKeyedByDeviceAndALoginCarryingItsIdBindsIt()
    {
        var guest = await _service.LoginAsGuestAsync();
        Assert.True(guest.GuestId > 0);
        // A second guest login returns the same UserId, so the guest follows the device rather
        // than being created anew.
        Assert.Equal(guest.UserId, (await _service.LoginAsGuestAsync()).UserId);
        // Makes the guest a VIP on the server so the binding can be observed later: the account's
        // rights must report this status.
        using var vip = await StubFixture.Http.PostAsJsonAsync(StubFixture.BaseUrl + "__test/vip",
            new { userId = guest.UserId, vipStatus = "1", vipEndTime = "2199-01-01 00:00:00" });
        vip.EnsureSuccessStatusCode();

        // Stores the guest ids in the saved session, so the SMS login that follows can carry them
        // and bind the guest to the new account.
        var session = UserSession.Load();
        session.UserId = guest.UserId;
        session.GuestId = guest.GuestId;
        session.Save();
        try
        {
            var account = await _service.LoginBySmsAsync("13800000004", await _service.SendAuthCodeAsync("13800000004"));
            Assert.Equal(0, account.GuestId);
            Assert.NotEqual(guest.UserId, account.UserId);

            // Switches the ambient identity to the new account, so the rights query is made as the
            // account and not as the guest.
            ApiContext.SetUserId(account.UserId);
            ApiContext.SetSid(account.Sid);
            Assert.Equal("1", (await new UserRightsService().RefreshUserRightStatusAsync()).VipStatus);
        }
        finally
        {
            // Runs even when an assertion fails, so the stored guest ids do not carry into
            // sessions that later tests load.
            session.Clear();
        }
    }
}
