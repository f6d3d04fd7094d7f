// Stand-in for the backend's app version and update, gray flags, contact QR, feedback.
namespace welvatia.Stub;

public static class AppEndpoints
{
    public static void MapAppEndpoints(this WebApplication app, StubState state)
    {
    }
}
