// Stand-in for the backend's speech-to-text, short-video link, document and video conversion.
namespace welvatia.Stub;

public static class ToolEndpoints
{
    public static void MapToolEndpoints(this WebApplication app, StubState state)
    {
    }
}
