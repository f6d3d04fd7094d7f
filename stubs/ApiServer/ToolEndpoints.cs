// Stand-in for the backend's speech-to-text, short-video link, document and video conversion.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.StaticFiles;

namespace welvatia.Stub;

public static class ToolEndpoints
{
    private const int BytesPerSecond = 16_000;
    private const int SegmentSeconds = 10;

    // The client expects a used-up daily limit of a conversion as code 400.
    private const int ConversionLimitCode = 400;

    private static readonly ConcurrentDictionary<string, (string Name, byte[] Bytes)> Files = new();
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    private static readonly Dictionary<string, string> SceneExtensions = new()
    {
        ["PdfToPpt"] = "pptx",
        ["PdfToWord"] = "docx",
        ["PdfToImage"] = "zip",
        ["PdfToExcel"] = "xlsx",
        ["PptToPdf"] = "pdf",
        ["PptToImage"] = "zip",
        ["WordToPdf"] = "pdf"
    };

    private static readonly HashSet<string> VideoFormats = ["mp4", "avi", "flv", "mov", "mpeg"];

    public static void MapToolEndpoints(this WebApplication app, StubState state)
    {
        app.MapPost("/api/files", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form.Files.GetFile("file") is not { } file)
            {
                return StubServer.Fail(400, "请选择文件。");
            }

            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            var (fileId, url) = Store(request, file.FileName, buffer.ToArray());
            return StubServer.Ok(new { fileId, url });
        });

        app.MapGet("/api/files/{id}/{name}", (string id) =>
            Files.TryGetValue(id, out var file)
                ? Results.File(file.Bytes, ContentTypes.TryGetContentType(file.Name, out var type) ? type : "application/octet-stream", file.Name)
                : Results.NotFound());

        app.MapPost("/api/asr", async (HttpRequest request) =>
        {
            var body = await StubServer.BodyAsync(request);
            var (name, length) = Media(body.Str("fileId"), body.Str("mediaUrl"));
            if (name.Length == 0)
            {
                return StubServer.Fail(400, "未找到音视频文件。");
            }

            return state.TryUse(request.UserId())
                ? StubServer.Ok(new { text = Transcript(name, length) })
                : StubServer.Fail(StubState.UsageLimitCode, StubState.UsageLimitMessage);
        });

        app.MapPost("/api/shortvideo/resolve", async (HttpRequest request) =>
        {
            var body = await StubServer.BodyAsync(request);
            if (!Uri.TryCreate(body.Str("url"), UriKind.Absolute, out var share))
            {
                return StubServer.Fail(400, "链接无效。");
            }

            // An image post (…/note/… or …/image/…) has no video to play.
            var segments = share.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Any(segment => segment is "note" or "image"))
            {
                return StubServer.Ok(new { type = "2", playAddr = string.Empty });
            }

            var videoId = segments.LastOrDefault() ?? share.Host;
            return StubServer.Ok(new { type = "1", playAddr = $"{share.Scheme}://{share.Host}/play/{videoId}.mp4" });
        });

        app.MapPost("/api/convert/document", async (HttpRequest request) =>
        {
            var body = await StubServer.BodyAsync(request);
            return SceneExtensions.TryGetValue(body.Str("scene"), out var extension)
                ? Convert(request, state, body.Str("fileId"), extension)
                : StubServer.Fail(400, "不支持的转换类型。");
        });

        app.MapPost("/api/convert/video", async (HttpRequest request) =>
        {
            var body = await StubServer.BodyAsync(request);
            var format = body.Str("format");
            return VideoFormats.Contains(format)
                ? Convert(request, state, body.Str("fileId"), format)
                : StubServer.Fail(400, "不支持的视频格式。");
        });
    }

    private static IResult Convert(HttpRequest request, StubState state, string fileId, string extension)
    {
        if (!Files.TryGetValue(fileId, out var file))
        {
            return StubServer.Fail(400, "文件不存在，请重新上传。");
        }

        if (!state.TryUse(request.UserId()))
        {
            return StubServer.Fail(ConversionLimitCode, StubState.UsageLimitMessage);
        }

        var (_, url) = Store(request, Path.ChangeExtension(file.Name, extension), file.Bytes);
        return StubServer.Ok(new { resultUrl = url });
    }

    private static (string FileId, string Url) Store(HttpRequest request, string name, byte[] bytes)
    {
        var fileId = Guid.NewGuid().ToString("N");
        Files[fileId] = (name, bytes);
        return (fileId, StubServer.Url(request, $"api/files/{fileId}/{Uri.EscapeDataString(name)}"));
    }

    // An uploaded file by id; a media URL is known by its name only.
    private static (string Name, int Length) Media(string fileId, string mediaUrl)
    {
        if (Uri.TryCreate(mediaUrl, UriKind.Absolute, out var uri))
        {
            var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            return (Uri.UnescapeDataString(segments.LastOrDefault() ?? uri.Host), 0);
        }

        return Files.TryGetValue(fileId, out var file) ? (file.Name, file.Bytes.Length) : (string.Empty, 0);
    }

    private static string Transcript(string name, int length)
    {
        var seconds = Math.Max(1, length / BytesPerSecond);
        var count = (seconds + SegmentSeconds - 1) / SegmentSeconds;
        return string.Join("\n", Enumerable.Range(0, count).Select(i =>
            $"[{Stamp(i * SegmentSeconds)}] 《{name}》第 {i + 1} 段，至 {Stamp(Math.Min(seconds, (i + 1) * SegmentSeconds))}"));
    }

    private static string Stamp(int seconds) => $"{seconds / 60:00}:{seconds % 60:00}";
}
