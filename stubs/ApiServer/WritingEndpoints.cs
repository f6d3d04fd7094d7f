// Stand-in for the backend's AI text (writing, polish, rewrite, proofread, imitation).
namespace welvatia.Stub;

public static class WritingEndpoints
{
    public static void MapWritingEndpoints(this WebApplication app, StubState state)
    {
    }
}
