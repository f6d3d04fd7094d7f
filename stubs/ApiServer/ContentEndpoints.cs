// Stand-in for the backend's catalogs (sample articles, document templates, materials).
namespace welvatia.Stub;

public static class ContentEndpoints
{
    public static void MapContentEndpoints(this WebApplication app, StubState state)
    {
    }
}
