// Stand-in for the backend's AI PPT (outline stream, outline edit, templates, task page).
namespace welvatia.Stub;

public static class AipptEndpoints
{
    public static void MapAipptEndpoints(this WebApplication app, StubState state)
    {
    }
}
