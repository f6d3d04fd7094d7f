// Stand-in for the backend's sign-in (SMS, WeChat, app-scan QR, guest).
using System.Collections.Concurrent;

namespace welvatia.Stub;

public static class SignInEndpoints
{
    public static void MapSignInEndpoints(this WebApplication app, StubState state)
    {
        long nextId = 100000;
        var accounts = new ConcurrentDictionary<string, long>();
        var guests = new ConcurrentDictionary<string, long>();
        var smsCodes = new ConcurrentDictionary<string, string>();
        var scenes = new ConcurrentDictionary<string, string>(); // senceId -> confirming phone ("" = pending)

        long NewId() => Interlocked.Increment(ref nextId);

        object User(long userId, string userName, string telephone, long guestId) => new
        {
            userId,
            sid = Guid.NewGuid().ToString("N"),
            userName,
            telephone,
            userImage = string.Empty,
            vipStatus = state.IsVip(userId) ? "1" : "0",
            guestId
        };

        object Account(string key, string phone, string carriedGuestId)
        {
            var userId = accounts.GetOrAdd(key, _ => NewId());
            if (long.TryParse(carriedGuestId, out var guestId) && guestId > 0 && state.Vip.TryRemove(guestId, out var vip))
            {
                state.Vip[userId] = vip;
            }

            return User(userId, phone, phone, 0);
        }

        app.MapPost("/api/user/sms-code", async (HttpRequest request) =>
        {
            var phone = (await StubServer.BodyAsync(request)).Str("phone");
            if (phone.Length != 11)
            {
                return StubServer.Fail(1, "请输入正确的手机号。");
            }

            // The code comes back in the response and no SMS is sent, where a real SMS-code
            // service sends it to the phone by text message.
            return StubServer.Ok(new { code = smsCodes[phone] = Random.Shared.Next(100000, 1000000).ToString() });
        });

        app.MapPost("/api/user/login/sms", async (HttpRequest request) =>
        {
            var body = await StubServer.BodyAsync(request);
            var phone = body.Str("phone");
            if (!smsCodes.TryGetValue(phone, out var code) || code != body.Str("code"))
            {
                return StubServer.Fail(1, "验证码错误或已失效。");
            }

            smsCodes.TryRemove(phone, out _);
            return StubServer.Ok(Account("phone:" + phone, phone, body.Str("guestId")));
        });

        app.MapPost("/api/user/login/wechat", async (HttpRequest request) =>
        {
            var body = await StubServer.BodyAsync(request);
            var code = body.Str("code");
            // Any non-empty code is taken as a sign-in identity without being checked with the
            // sign-in provider, so each distinct code makes its own account.
            return code.Length == 0
                ? StubServer.Fail(1, "微信授权失败，请重新扫码。")
                : StubServer.Ok(Account("wechat:" + code, string.Empty, body.Str("guestId")));
        });

        app.MapPost("/api/user/login/app-scan/create", () =>
        {
            var senceId = Guid.NewGuid().ToString("N");
            scenes[senceId] = string.Empty;
            return StubServer.Ok(new { senceId, codeUrl = "welvatia://app-scan/login?senceId=" + senceId });
        });

        // The WeChat QR scenes share the app-scan store: nothing here makes one, so they read as expired.
        foreach (var path in new[] { "/api/user/login/app-scan/query", "/api/user/login/wechat-qr/query" })
        {
            app.MapPost(path, async (HttpRequest request) =>
            {
                var body = await StubServer.BodyAsync(request);
                if (!scenes.TryGetValue(body.Str("senceId"), out var phone))
                {
                    return StubServer.Fail(1, "二维码已过期，请刷新后重新扫码。");
                }

                if (phone.Length == 0)
                {
                    return StubServer.Ok();
                }

                scenes.TryRemove(body.Str("senceId"), out _);
                return StubServer.Ok(Account("phone:" + phone, phone, body.Str("guestId")));
            });
        }

        app.MapPost("/api/user/login/guest", (HttpRequest request) =>
        {
            var df = request.Headers["X-Df"].ToString();
            if (df.Length == 0)
            {
                return StubServer.Fail(1, "缺少设备标识。");
            }

            var guestId = guests.GetOrAdd(df, _ => NewId());
            return StubServer.Ok(User(guestId, string.Empty, string.Empty, guestId));
        });

        // Test only: the phone app scans and confirms the QR.
        app.MapPost("/__test/app-scan/confirm", async (HttpRequest request) =>
        {
            var body = await StubServer.BodyAsync(request);
            return scenes.TryUpdate(body.Str("senceId"), body.Str("phone"), string.Empty)
                ? StubServer.Ok()
                : StubServer.Fail(1, "没有待确认的二维码");
        });
    }
}
