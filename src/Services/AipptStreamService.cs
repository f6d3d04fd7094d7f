using System.ComponentModel;
using System.Text;
using System.Text.Json;

namespace welvatia.Services;

public sealed class AipptStreamService
{
    /// <summary>
    /// Streams the outline of <paramref name="theme"/>. The first chunk carries the outline id
    /// (<see cref="PptOutlineChunk.IsOutlineId"/>); every later chunk is one outline row whose level
    /// comes from its "#", "##", "###" or "- " prefix. The callback runs on the stream's thread.
    /// </summary>
    public async Task StreamOutlineAsync(
        string theme,
        string language,
        string sheetType,
        Action<PptOutlineChunk> onChunk,
        CancellationToken cancellationToken)
    {
        var body = new { theme, language, sheetType };
        var pending = new StringBuilder();
        var idSent = false;
        await foreach (var delta in ApiClient.StreamAsync("api/aippt/outline", body, cancellationToken, CreateError))
        {
            if (!idSent)
            {
                idSent = true;
                onChunk(new PptOutlineChunk { IsOutlineId = true, Text = delta.Trim() });
                continue;
            }

            pending.Append(delta);
            var text = pending.ToString();
            var lineEnd = text.LastIndexOf('\n');
            if (lineEnd < 0)
            {
                continue;
            }

            EmitRows(text[..lineEnd], onChunk);
            pending.Clear().Append(text[(lineEnd + 1)..]);
        }

        EmitRows(pending.ToString(), onChunk);
    }

    public Task EditOutlineAsync(string outlineId, string outlineMarkdown, CancellationToken cancellationToken) =>
        ApiClient.PostAsync("api/aippt/outline/edit", new { outlineId, outline = outlineMarkdown }, cancellationToken, CreateError);

    public async Task<IReadOnlyList<AipptTemplateItem>> GetTemplatesAsync(
        int page,
        int size,
        string categoryCode,
        CancellationToken cancellationToken = default)
    {
        var data = await ApiClient.PostAsync(
            "api/aippt/templates",
            new { page, size, category = categoryCode ?? string.Empty },
            cancellationToken,
            CreateError);
        if (data.ValueKind != JsonValueKind.Object ||
            !data.TryGetProperty("items", out var items) ||
            items.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<AipptTemplateItem>();
        }

        return items.EnumerateArray()
            .Select(item => new AipptTemplateItem
            {
                Id = ApiClient.ReadString(item, "id"),
                FileName = ApiClient.ReadString(item, "fileName")
            })
            .ToList();
    }

    public string BuildPptTaskWebUrl(string outlineId, string templateId, string pptName, string presenter, string vipStatus)
    {
        var query = string.Join("&", new[]
        {
            ("outlineId", outlineId),
            ("templateId", templateId),
            ("name", pptName),
            ("presenter", presenter),
            ("vip", vipStatus),
            ("uid", ApiContext.UserId.ToString()),
            ("sid", ApiContext.Sid)
        }.Select(pair => pair.Item1 + "=" + Uri.EscapeDataString(pair.Item2 ?? string.Empty)));
        return ApiClient.ResolveUrl("api/aippt/task") + "?" + query;
    }

    private static void EmitRows(string text, Action<PptOutlineChunk> onChunk)
    {
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            var hashes = line.TakeWhile(c => c == '#').Count();
            var (level, rowText) = hashes is >= 1 and <= 3
                ? (hashes, line[hashes..].Trim())
                : line.StartsWith("- ", StringComparison.Ordinal) ? (4, line[2..].Trim()) : (4, line);
            onChunk(new PptOutlineChunk { Level = level, Text = rowText });
        }
    }

    private static Exception CreateError(int code, string businessCode, string message) =>
        new AipptApiException(code, int.TryParse(businessCode, out var parsed) ? parsed : 0, message);
}

public sealed class AipptApiException : InvalidOperationException
{
    public AipptApiException(int code, int businessCode, string message)
        : base(message)
    {
        Code = code;
        BusinessCode = businessCode;
    }

    public int Code { get; }

    public int BusinessCode { get; }
}

public sealed class PptOutlineChunk : INotifyPropertyChanged
{
    private string _text = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public int Level { get; init; }

    public bool IsOutlineId { get; init; }

    public string Text
    {
        get => _text;
        set
        {
            if (_text == value)
            {
                return;
            }

            _text = value ?? string.Empty;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
        }
    }
}

public sealed class AipptTemplateItem
{
    public string Id { get; init; } = string.Empty;

    public string FileName { get; init; } = string.Empty;
}

public sealed class AipptTemplateCategoryItem
{
    public string Code { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public bool IsSelected { get; set; }
}
