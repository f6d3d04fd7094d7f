using System.Text;
using System.Text.RegularExpressions;

namespace welvatia.Services;

public sealed partial class GwWritingStreamService
{
    private const string GeneratePath = "api/writing/generate";
    private const string PolishPath = "api/writing/polish";
    private const string RewritePath = "api/writing/rewrite";
    private const string ProofreadPath = "api/writing/proofread";
    private const string ImitatePath = "api/writing/imitate";

    // Numbering or bullet at the start of an outline line: "1.", "2、", "一、", "（一）", "#", "-", "*".
    private static readonly Regex OutlineNumbering = new(
        @"^\s*(?:#+|[-*•·]|\d+\s*[.、．)）]|[一二三四五六七八九十百]+\s*[、.．]|[（(]\s*[一二三四五六七八九十\d]+\s*[)）])\s*",
        RegexOptions.Compiled);

    /// <summary>
    /// Streams the reply of a prompt for a request the caller shaped itself (promptId, conditions as a
    /// list or a key/value map, content). The stream convention carries no reasoning events, so
    /// <paramref name="onReasoning"/> is never called.
    /// </summary>
    public Task StreamGenerateAsync(object request, Action<string>? onReasoning, Action<string> onDelta, CancellationToken cancellationToken) =>
        StreamAsync(GeneratePath, request, onDelta, cancellationToken);

    public Task StreamGenerateAsync(string content, string? promptId, Action<string>? onReasoning, Action<string> onDelta, CancellationToken cancellationToken) =>
        StreamAsync(GeneratePath, new { promptId = promptId ?? string.Empty, content, conditions = Array.Empty<string>() }, onDelta, cancellationToken);

    public Task<string> GenerateSummaryAsync(string promptId, IReadOnlyList<string> conditions, CancellationToken cancellationToken) =>
        GenerateSummaryAsync(promptId, string.Empty, conditions, false, false, cancellationToken);

    public async Task<string> GenerateSummaryAsync(
        string promptId,
        string content,
        IReadOnlyList<string> conditions,
        bool sendContent,
        bool singleParagraph,
        CancellationToken cancellationToken)
    {
        var text = await CollectAsync(promptId, sendContent ? content : string.Empty, conditions, cancellationToken);
        return singleParagraph ? string.Concat(SplitLines(text)) : text.Trim();
    }

    public Task<IReadOnlyList<string>> GenerateOutlineAsync(string promptId, IReadOnlyList<string> conditions, CancellationToken cancellationToken) =>
        GenerateOutlineAsync(promptId, string.Empty, conditions, false, 0, cancellationToken);

    /// <summary>
    /// Returns one item per non-blank line of the reply, without its numbering or bullet. A reply with
    /// fewer lines than <paramref name="minItems"/> is split at its sentence ends instead.
    /// </summary>
    public async Task<IReadOnlyList<string>> GenerateOutlineAsync(
        string promptId,
        string content,
        IReadOnlyList<string> conditions,
        bool sendContent,
        int minItems,
        CancellationToken cancellationToken)
    {
        var text = await CollectAsync(promptId, sendContent ? content : string.Empty, conditions, cancellationToken);
        var lines = SplitLines(text);
        if (lines.Count < minItems)
        {
            lines = lines.SelectMany(line => Regex.Split(line, "(?<=[。；;！？!?])")).Select(part => part.Trim()).Where(part => part.Length > 0).ToList();
        }

        return lines.Select(line => OutlineNumbering.Replace(line, string.Empty).Trim()).Where(line => line.Length > 0).ToList();
    }

    public Task StreamPolishAsync(string text, int intensity, Action<string> onDelta, CancellationToken cancellationToken) =>
        StreamAsync(PolishPath, new { text, intensity }, onDelta, cancellationToken);

    public Task StreamRewriteAsync(string text, int intensity, Action<string> onDelta, CancellationToken cancellationToken) =>
        StreamAsync(RewritePath, new { text, intensity }, onDelta, cancellationToken);

    public Task StreamProofreadAsync(string text, Action<string> onDelta, CancellationToken cancellationToken) =>
        StreamAsync(ProofreadPath, new { text }, onDelta, cancellationToken);

    public Task StreamImitationAsync(string theme, string sourceText, Action<string> onDelta, CancellationToken cancellationToken) =>
        StreamAsync(ImitatePath, new { theme, source = sourceText }, onDelta, cancellationToken);

    private static async Task StreamAsync(string path, object body, Action<string> onDelta, CancellationToken cancellationToken)
    {
        await foreach (var delta in ApiClient.StreamAsync(path, body, cancellationToken))
        {
            onDelta(delta);
        }
    }

    private static async Task<string> CollectAsync(string promptId, string content, IReadOnlyList<string> conditions, CancellationToken cancellationToken)
    {
        var text = new StringBuilder();
        await StreamAsync(GeneratePath, new { promptId, content, conditions }, delta => text.Append(delta), cancellationToken);
        return text.ToString();
    }

    private static List<string> SplitLines(string text) =>
        text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
}
