namespace welvatia.Services;

public sealed record LoginSuccessResult(
    long UserId,
    string Sid,
    string UserName,
    string Telephone,
    string UserImage,
    string VipStatus,
    long GuestId);

public sealed record AppScanQrResult(string SceneId, string CodeUrl);

public sealed class LoginService
{
    // Short, because the guest login blocks the UI thread.
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Returns the code that was sent, which the window compares before it logs in.
    /// </summary>
    public async Task<string> SendAuthCodeAsync(string phone)
    {
        using var timeout = new CancellationTokenSource(RequestTimeout);
        var data = await ApiClient.PostAsync("api/user/sms-code", new { phone }, timeout.Token);
        return ApiClient.ReadString(data, "code");
    }

    public async Task<LoginSuccessResult> LoginBySmsAsync(string phone, string code) =>
        await QueryAsync("api/user/login/sms", new { phone, code, guestId = CurrentGuestId() })
        ?? throw new InvalidOperationException("登录失败，请稍后重试。");

    public async Task<LoginSuccessResult> LoginByWeChatOAuthCodeAsync(string code) =>
        await QueryAsync("api/user/login/wechat", new { code, guestId = CurrentGuestId() })
        ?? throw new InvalidOperationException("微信登录失败，请稍后重试。");

    public Task<LoginSuccessResult?> QueryWeChatQrLoginAsync(string senceId) =>
        QueryAsync("api/user/login/wechat-qr/query", new { senceId, guestId = CurrentGuestId() });

    public async Task<AppScanQrResult> CreateAppScanQrAsync()
    {
        using var timeout = new CancellationTokenSource(RequestTimeout);
        var data = await ApiClient.PostAsync("api/user/login/app-scan/create", null, timeout.Token);
        return new AppScanQrResult(ApiClient.ReadString(data, "senceId"), ApiClient.ReadString(data, "codeUrl"));
    }

    /// <summary>
    /// Null while the scan is pending; throws the server's message once the QR has expired.
    /// </summary>
    public Task<LoginSuccessResult?> QueryAppScanLoginAsync(string senceId) =>
        QueryAsync("api/user/login/app-scan/query", new { senceId, guestId = CurrentGuestId() });

    // The server keys the guest by the device id (the X-Df header).
    public async Task<LoginSuccessResult> LoginAsGuestAsync() =>
        await QueryAsync("api/user/login/guest", null)
        ?? throw new InvalidOperationException("游客登录失败，请稍后重试。");

    // Account logins carry the saved guest id, so the server moves that guest's rights to the account.
    private static long CurrentGuestId() => UserSession.Load().GuestId;

    private static async Task<LoginSuccessResult?> QueryAsync(string path, object? body)
    {
        using var timeout = new CancellationTokenSource(RequestTimeout);
        return await ApiClient.PostAsync<LoginSuccessResult>(path, body, timeout.Token);
    }
}
