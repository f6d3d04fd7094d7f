// Stand-in for the backend's AI text (writing, polish, rewrite, proofread, imitation).
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace welvatia.Stub;

public static class WritingEndpoints
{
    private const int ChunkSize = 12;
    private static readonly string[] OutlineHeads = ["背景与意义", "现状与问题", "主要措施", "工作要求", "总结与展望"];
    private static readonly string[] Connectives = ["同时，", "此外，", "因此，", "总之，"];

    public static void MapWritingEndpoints(this WebApplication app, StubState state)
    {
        Map(app, state, "generate", Generate);
        Map(app, state, "polish", body => Polish(body.Str("text"), Intensity(body)));
        Map(app, state, "rewrite", body => Rewrite(body.Str("text"), Intensity(body)));
        Map(app, state, "proofread", body => Proofread(body.Str("text")));
        Map(app, state, "imitate", body => Imitate(body.Str("theme"), body.Str("source")));
    }

    private static void Map(WebApplication app, StubState state, string name, Func<JsonElement, string> write) =>
        app.MapPost("/api/writing/" + name, async (HttpContext context) =>
        {
            var body = await StubServer.BodyAsync(context.Request);
            var ct = context.RequestAborted;
            if (!state.TryUse(context.Request.UserId()))
            {
                await StubServer.StreamErrorAsync(context.Response, StubState.UsageLimitCode, StubState.UsageLimitMessage, ct, StubState.UsageLimitCode.ToString());
                return;
            }

            await StubServer.StreamAsync(context.Response, StubServer.Chunk(write(body), ChunkSize), ct);
        });

    private static string Generate(JsonElement body)
    {
        var conditions = new List<string>();
        if (body.TryGetProperty("conditions", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            conditions.AddRange(list.EnumerateArray().Select(item => item.ToString().Trim()));
        }
        else if (list.ValueKind == JsonValueKind.Object)
        {
            conditions.AddRange(list.EnumerateObject().Select(item => $"{item.Name}：{item.Value.ToString().Trim()}"));
        }

        conditions.RemoveAll(string.IsNullOrEmpty);
        var content = body.Str("content").Trim();
        var topic = content.Length > 0 ? content : conditions.FirstOrDefault() ?? "公文";
        var details = conditions.Where(item => item != topic).ToList();
        var promptId = body.Str("promptId");
        if (promptId == "223")
        {
            return $"  本文围绕“{topic}”展开，{(details.Count > 0 ? $"结合{string.Join("、", details)}，" : string.Empty)}阐明写作目的、背景与主要内容。  ";
        }

        if (promptId == "222")
        {
            return string.Join("\n", OutlineHeads.Select((head, i) => $"{i + 1}. {head}：{(i < details.Count ? details[i] : topic)}"));
        }

        var article = new StringBuilder($"# {topic}\n\n");
        foreach (var item in details.DefaultIfEmpty(topic))
        {
            article.Append($"关于“{item}”，要深入分析、统筹推进，确保各项工作落到实处。\n\n");
        }

        return article.Append($"以上是围绕“{topic}”的{(promptId.Length > 0 ? $"第{promptId}号模板" : "公文写作")}成稿。").ToString();
    }

    private static int Intensity(JsonElement body) => int.TryParse(body.Str("intensity"), out var value) ? value : 1;

    private static List<string> Sentences(string text) =>
        Regex.Split(text.Trim(), "(?<=[。！？!?；;])(?![。！？!?；;])").Select(part => part.Trim()).Where(part => part.Length > 0).ToList();

    private static string Polish(string text, int intensity) =>
        string.Concat(Sentences(text).Select((sentence, i) =>
            i > 0 && i <= intensity ? Connectives[(i - 1) % Connectives.Length] + sentence : sentence));

    private static string Rewrite(string text, int intensity) =>
        string.Concat(Sentences(text).AsEnumerable().Reverse().Select(sentence =>
            intensity >= 3 && sentence.IndexOf('，') is > 0 and var comma && comma < sentence.Length - 2 ? sentence[(comma + 1)..] : sentence));

    private static string Proofread(string text)
    {
        var changes = 0;
        var fixedText = Regex.Replace(text.Trim(), "([,?!:;，。？！：；])\\1*", match =>
        {
            var mark = match.Groups[1].Value switch { "," => "，", "?" => "？", "!" => "！", ":" => "：", ";" => "；", var same => same };
            changes += match.Length > 1 || mark != match.Value ? 1 : 0;
            return mark;
        });
        return $"校对完成，共修改{changes}处。\n{fixedText}";
    }

    private static string Imitate(string theme, string source) =>
        string.Concat(Sentences(source).Take(6).Select(sentence =>
            sentence.IndexOf('，') is > 0 and var comma ? theme + sentence[comma..] : $"{theme}，{sentence}"));
}
