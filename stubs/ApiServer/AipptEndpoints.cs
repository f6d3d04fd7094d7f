// Stand-in for the backend's AI PPT (outline stream, outline edit, templates, task page).
using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace welvatia.Stub;

public static class AipptEndpoints
{
    // The client's built-in category tabs use the same codes.
    private static readonly (string Code, string Name)[] Categories =
    [
        ("business", "商务"),
        ("education", "教育培训"),
        ("report", "工作汇报"),
        ("creative", "创意简约")
    ];

    private const int TemplatesPerCategory = 3;

    private static readonly (string Id, string FileName, string Category)[] Templates = Categories
        .SelectMany(category => Enumerable.Range(1, TemplatesPerCategory)
            .Select(n => ($"{category.Code}-{n}", $"{category.Name}模版{n}", category.Code)))
        .ToArray();

    public static void MapAipptEndpoints(this WebApplication app, StubState state)
    {
        var outlines = new ConcurrentDictionary<string, string>();

        app.MapPost("/api/aippt/outline", async (HttpContext context) =>
        {
            var body = await StubServer.BodyAsync(context.Request);
            var theme = body.Str("theme").Trim();
            var ct = context.RequestAborted;
            if (theme.Length == 0)
            {
                await StubServer.StreamErrorAsync(context.Response, 400, "请输入PPT主题", ct);
                return;
            }

            if (!state.TryUse(context.Request.UserId()))
            {
                await StubServer.StreamErrorAsync(context.Response, StubState.UsageLimitCode, StubState.UsageLimitMessage, ct, StubState.UsageLimitCode.ToString());
                return;
            }

            // The outline is a fixed pattern of three sections with two points each, filled in
            // with the theme, where the AI PPT service it stands in for writes one from the theme.
            var outline = BuildOutline(theme);
            var outlineId = Guid.NewGuid().ToString("N");
            outlines[outlineId] = outline;
            await StubServer.StreamAsync(context.Response, StubServer.Chunk(outline).Prepend(outlineId), ct);
        });

        app.MapPost("/api/aippt/outline/edit", async (HttpRequest request) =>
        {
            var body = await StubServer.BodyAsync(request);
            var outlineId = body.Str("outlineId");
            var outline = body.Str("outline");
            if (!outlines.ContainsKey(outlineId))
            {
                return StubServer.Fail(404, "大纲不存在或已失效，请重新生成");
            }

            if (outline.Trim().Length == 0)
            {
                return StubServer.Fail(400, "大纲不能为空");
            }

            outlines[outlineId] = outline;
            return StubServer.Ok();
        });

        app.MapPost("/api/aippt/templates", async (HttpRequest request) =>
        {
            var body = await StubServer.BodyAsync(request);
            var page = Math.Max(1, int.TryParse(body.Str("page"), out var p) ? p : 1);
            var size = Math.Clamp(int.TryParse(body.Str("size"), out var s) ? s : 20, 1, 100);
            var category = body.Str("category");
            var matches = Templates.Where(t => category.Length == 0 || t.Category == category).ToList();
            var items = matches.Skip((page - 1) * size).Take(size)
                .Select(t => new { id = t.Id, fileName = t.FileName });
            return StubServer.Ok(new { items });
        });

        app.MapGet("/api/aippt/task", (string? outlineId, string? templateId, string? name, string? presenter) =>
        {
            var template = Templates.FirstOrDefault(t => t.Id == templateId);
            if (outlineId is null || !outlines.TryGetValue(outlineId, out var outline) || template.Id is null)
            {
                return Results.Content("<html><body><p>大纲或模版不存在</p></body></html>", "text/html; charset=utf-8", Encoding.UTF8, 404);
            }

            var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>")
                .Append(WebUtility.HtmlEncode(name)).Append("</title></head><body>")
                .Append("<h1>").Append(WebUtility.HtmlEncode(name)).Append("</h1>")
                .Append("<p class=\"presenter\">").Append(WebUtility.HtmlEncode(presenter)).Append("</p>")
                .Append("<p class=\"template\">模版：").Append(WebUtility.HtmlEncode(template.FileName)).Append("</p><div class=\"outline\">");
            foreach (var line in outline.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                var level = line.TakeWhile(c => c == '#').Count();
                var text = level > 0 ? line[level..].Trim() : line.TrimStart('-', ' ');
                var tag = level is >= 1 and <= 3 ? $"h{level + 1}" : "li";
                html.Append('<').Append(tag).Append('>').Append(WebUtility.HtmlEncode(text)).Append("</").Append(tag).Append('>');
            }

            html.Append("</div><script>window.chrome && window.chrome.webview && window.chrome.webview.postMessage({\"event\":\"done\"});</script></body></html>");
            return Results.Content(html.ToString(), "text/html; charset=utf-8");
        });
    }

    private static string BuildOutline(string theme)
    {
        var sections = new[]
        {
            ("背景", new[] { "的由来", "的现状" }),
            ("要点", new[] { "的核心内容", "的实施方法" }),
            ("展望", new[] { "的发展趋势", "的总结" })
        };
        var text = new StringBuilder($"# {theme}\n");
        foreach (var (section, points) in sections)
        {
            text.Append($"## {theme}的{section}\n");
            foreach (var point in points)
            {
                text.Append($"### {theme}{point}\n");
            }
        }

        return text.ToString();
    }
}
