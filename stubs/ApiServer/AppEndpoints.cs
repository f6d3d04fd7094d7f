// Stand-in for the backend's app version and update, gray flags, contact QR and feedback.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using QRCoder;

namespace welvatia.Stub;

public static class AppEndpoints
{
    public static void MapAppEndpoints(this WebApplication app, StubState state)
    {
        var images = new ConcurrentDictionary<string, byte[]>();
        var reports = new ConcurrentQueue<object>();

        app.MapPost("/api/app/version", (HttpRequest request) =>
        {
            var version = app.Configuration["Update:Version"];
            var versionText = string.IsNullOrEmpty(version) ? request.Headers["X-Version"].ToString() : version;
            return StubServer.Ok(new
            {
                versionText,
                isForced = bool.TryParse(app.Configuration["Update:IsForced"], out var forced) && forced,
                downloadUrl = StubServer.Url(request, "api/app/package/" + Uri.EscapeDataString(versionText))
            });
        });

        // The package is one text line repeated 4096 times, not an installer as a real update
        // download would be.
        app.MapGet("/api/app/package/{version}", (string version) =>
            Results.Bytes(
                Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat($"welvatia setup {version}\n", 4096))),
                "application/octet-stream"));

        app.MapPost("/api/app/gray", () => StubServer.Ok(new { flags = new { } }));

        app.MapGet("/api/app/contact-qr.png", (HttpRequest request) =>
            Results.Bytes(PngByteQRCodeHelper.GetQRCode(StubServer.Url(request, "contact"), QRCodeGenerator.ECCLevel.M, 8), "image/png"));

        app.MapPost("/api/feedback/image", async (HttpRequest request) =>
        {
            var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files["file"] : null;
            if (file == null || file.Length == 0)
            {
                return StubServer.Fail(1, "请选择要上传的图片。");
            }

            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            var fileId = Guid.NewGuid().ToString("N") + Path.GetExtension(file.FileName);
            images[fileId] = buffer.ToArray();
            return StubServer.Ok(new { fileId, url = StubServer.Url(request, "api/feedback/image/" + fileId) });
        });

        app.MapGet("/api/feedback/image/{fileId}", (string fileId) =>
            images.TryGetValue(fileId, out var bytes) ? Results.Bytes(bytes, "application/octet-stream") : Results.NotFound());

        app.MapPost("/api/feedback", async (HttpRequest request) =>
        {
            var body = await StubServer.BodyAsync(request);
            if (string.IsNullOrWhiteSpace(body.Str("content")))
            {
                return StubServer.Fail(1, "请填写投诉举报内容。");
            }

            var imageUrls = body.TryGetProperty("images", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray().Select(url => url.GetString()).ToArray()
                : [];
            reports.Enqueue(new { userId = request.UserId(), content = body.Str("content"), contact = body.Str("contact"), images = imageUrls });
            return StubServer.Ok();
        });

        // Test-only: change the served version, and read back the kept reports.
        app.MapPost("/__test/update", async (HttpRequest request) =>
        {
            var body = await StubServer.BodyAsync(request);
            app.Configuration["Update:Version"] = body.Str("version");
            app.Configuration["Update:IsForced"] = body.Str("isForced");
            return StubServer.Ok();
        });

        app.MapGet("/__test/feedback", () => StubServer.Ok(reports.ToArray()));
    }
}
