// Stand-in for the backend's catalogs (sample articles, document templates, materials) in content.json.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace welvatia.Stub;

public static class ContentEndpoints
{
    private const int PreviewParagraphsPerPage = 5;
    private const string DocxType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";

    private static readonly Lazy<Catalog> Data = new(() => JsonSerializer.Deserialize<Catalog>(
        File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "content.json")), StubServer.Json)!);

    public static void MapContentEndpoints(this WebApplication app, StubState state)
    {
        app.MapPost("/api/samples/list", async (HttpRequest request) =>
        {
            var body = await StubServer.BodyAsync(request);
            var categoryId = int.TryParse(body.Str("categoryId"), out var id) ? id : 0;
            var page = int.TryParse(body.Str("page"), out var p) && p > 1 ? p : 1;
            var size = int.TryParse(body.Str("size"), out var s) && s > 0 ? s : 20;
            var samples = Data.Value.Samples.Where(sample => sample.CategoryId == categoryId).ToList();
            var items = samples
                .Select((sample, index) => new
                {
                    id = $"{categoryId}-{index + 1}",
                    title = sample.Title,
                    text = string.Join("\n", sample.Paragraphs),
                    html = string.Concat(sample.Paragraphs.Select(line => "<p>" + WebUtility.HtmlEncode(line) + "</p>"))
                })
                .Skip((page - 1) * size)
                .Take(size);
            return StubServer.Ok(new { items });
        });

        app.MapPost("/api/templates/list", (HttpRequest request) => StubServer.Ok(new
        {
            items = Data.Value.Templates.Select((template, index) => new
            {
                id = $"tpl-{index + 1}",
                title = template.Title,
                categoryName = template.Category,
                type = "docx",
                icon = string.Empty,
                sample = template.Paragraphs.FirstOrDefault() ?? string.Empty,
                downloadUrl = StubServer.Url(request, "api/templates/download?name=" + Uri.EscapeDataString(template.Title)),
                previewImages = Enumerable.Range(1, PreviewPageCount(template))
                    .Select(page => StubServer.Url(request, $"api/templates/preview?name={Uri.EscapeDataString(template.Title)}&page={page}"))
            })
        }));

        app.MapGet("/api/templates/download", (string? name) => FindTemplate(name) is { } template
            ? Results.File(BuildDocx(template.Paragraphs), DocxType, template.Title + ".docx")
            : NotFound("模版不存在"));

        app.MapGet("/api/templates/preview", (string? name, int? page) => FindTemplate(name) is { } template
            && page >= 1 && page <= PreviewPageCount(template)
                ? Results.File(BuildPreviewPng(template.Paragraphs, page.Value), "image/png")
                : NotFound("预览页不存在"));

        app.MapPost("/api/materials/list", (HttpRequest request) => StubServer.Ok(new
        {
            categories = Data.Value.Materials.Select(category => new
            {
                name = category.Category,
                items = category.Items.Select(item => new
                {
                    id = item.Id,
                    title = item.Title,
                    icon = string.Empty,
                    downloadUrl = StubServer.Url(request, $"api/materials/{item.Id}/download"),
                    previewFiles = item.Files.Select(file => file.Name)
                })
            })
        }));

        app.MapGet("/api/materials/{id}/download", (string id) =>
        {
            var material = Data.Value.Materials.SelectMany(category => category.Items).FirstOrDefault(item => item.Id == id);
            if (material is null)
            {
                return NotFound("素材不存在");
            }

            using var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var file in material.Files)
                {
                    // Only .docx names get a real Word file; any other entry is its paragraphs as
                    // CRLF-joined UTF-8 text whatever its extension, so a name such as .xlsx or
                    // .png would not hold a file of that format.
                    var bytes = file.Name.EndsWith(".docx", StringComparison.OrdinalIgnoreCase)
                        ? BuildDocx(file.Paragraphs)
                        : Encoding.UTF8.GetBytes(string.Join("\r\n", file.Paragraphs));
                    using var entry = zip.CreateEntry(file.Name).Open();
                    entry.Write(bytes);
                }
            }

            return Results.File(stream.ToArray(), "application/zip", material.Title + ".zip");
        });
    }

    private static IResult NotFound(string msg) => Results.Json(new { code = 404, msg }, StubServer.Json, statusCode: 404);

    private static TemplateEntry? FindTemplate(string? name) =>
        Data.Value.Templates.FirstOrDefault(template => string.Equals(template.Title, name, StringComparison.OrdinalIgnoreCase));

    private static int PreviewPageCount(TemplateEntry template) =>
        Math.Max(1, (template.Paragraphs.Count + PreviewParagraphsPerPage - 1) / PreviewParagraphsPerPage);

    private static byte[] BuildDocx(IReadOnlyList<string> paragraphs)
    {
        using var stream = new MemoryStream();
        using (var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            var body = new Body();
            for (var i = 0; i < paragraphs.Count; i++)
            {
                var run = new Run(new Text(paragraphs[i]) { Space = SpaceProcessingModeValues.Preserve });
                var paragraph = new Paragraph(run);
                if (i == 0)
                {
                    run.RunProperties = new RunProperties(new Bold(), new FontSize { Val = "44" });
                    paragraph.ParagraphProperties = new ParagraphProperties(new Justification { Val = JustificationValues.Center });
                }

                body.Append(paragraph);
            }

            document.AddMainDocumentPart().Document = new Document(body);
        }

        return stream.ToArray();
    }

    // An A4-shaped page: the heading as a red bar over a red rule, each paragraph as grey line bars.
    private static byte[] BuildPreviewPng(IReadOnlyList<string> paragraphs, int page)
    {
        const int width = 210, height = 297, margin = 24, charWidth = 6, charsPerLine = (width - 2 * margin) / charWidth;
        const int stride = width * 3 + 1;
        var pixels = new byte[height * stride];
        Array.Fill(pixels, (byte)255);
        for (var row = 0; row < height; row++)
        {
            pixels[row * stride] = 0;
        }

        void Bar(int x, int y, int w, int h, byte r, byte g, byte b)
        {
            for (var row = y; row < Math.Min(y + h, height); row++)
            for (var col = x; col < Math.Min(x + w, width); col++)
            {
                var at = row * stride + 1 + col * 3;
                (pixels[at], pixels[at + 1], pixels[at + 2]) = (r, g, b);
            }
        }

        var top = margin;
        var first = (page - 1) * PreviewParagraphsPerPage;
        for (var i = first; i < Math.Min(first + PreviewParagraphsPerPage, paragraphs.Count) && top < height - margin; i++)
        {
            var length = paragraphs[i].Length;
            if (i == 0)
            {
                var headingWidth = Math.Min(width - 2 * margin, length * charWidth);
                Bar((width - headingWidth) / 2, top, headingWidth, 8, 200, 30, 30);
                Bar(margin, top + 16, width - 2 * margin, 2, 200, 30, 30);
                top += 30;
                continue;
            }

            for (var done = 0; done < Math.Max(1, length); done += charsPerLine, top += 12)
            {
                var indent = done == 0 ? 2 * charWidth : 0;
                Bar(margin + indent, top, Math.Min(charsPerLine * charWidth - indent, (length - done) * charWidth), 5, 150, 150, 150);
            }

            top += 4;
        }

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        header[9] = 2;
        using var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(pixels);
        }

        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        WritePngChunk(png, "IHDR", header);
        WritePngChunk(png, "IDAT", compressed.ToArray());
        WritePngChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WritePngChunk(Stream stream, string type, byte[] data)
    {
        var chunk = new byte[data.Length + 12];
        BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length);
        Encoding.ASCII.GetBytes(type, chunk.AsSpan(4));
        data.CopyTo(chunk, 8);
        var crc = 0xFFFFFFFFu;
        foreach (var value in chunk.AsSpan(4, data.Length + 4))
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
        }

        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(data.Length + 8), ~crc);
        stream.Write(chunk);
    }

    private sealed record Catalog(List<SampleEntry> Samples, List<TemplateEntry> Templates, List<MaterialCategoryEntry> Materials);

    private sealed record SampleEntry(int CategoryId, string Title, List<string> Paragraphs);

    private sealed record TemplateEntry(string Category, string Title, List<string> Paragraphs);

    private sealed record MaterialCategoryEntry(string Category, List<MaterialEntry> Items);

    private sealed record MaterialEntry(string Id, string Title, List<FileEntry> Files);

    private sealed record FileEntry(string Name, List<string> Paragraphs);
}
