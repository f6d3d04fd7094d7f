// Stand-in for the backend's sign-in (SMS, WeChat, app-scan QR, guest).
namespace welvatia.Stub;

public static class SignInEndpoints
{
    public static void MapSignInEndpoints(this WebApplication app, StubState state)
    {
    }
}
