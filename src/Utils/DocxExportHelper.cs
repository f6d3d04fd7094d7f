using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace welvatia.Utils;

public static partial class DocxExportHelper
{
    private const int TitleFromContentLength = 20;
    private const int MaxFileNameLength = 60;

    public static string BuildFileName(string? title, string? content, string extension)
    {
        var name = SanitizeFileName(title);
        if (name.Length == 0)
        {
            var firstLine = (content ?? string.Empty).Trim().Split('\n')[0].Trim();
            name = SanitizeFileName(firstLine.Length > TitleFromContentLength ? firstLine[..TitleFromContentLength] : firstLine);
        }

        return $"{(name.Length == 0 ? "文档" : name)}_{DateTime.Now:yyyyMMddHHmmss}{extension}";
    }

    public static string SanitizeFileName(string? name)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(['\\', '/', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();
        var cleaned = new string((name ?? string.Empty).Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        if (cleaned.Length > MaxFileNameLength)
        {
            cleaned = cleaned[..MaxFileNameLength];
        }

        return cleaned.Trim().TrimEnd('.');
    }

    public static void ExportPlainText(string filePath, string text, string? notice = null)
    {
        var paragraphs = text.Replace("\r\n", "\n").Split('\n')
            .Select(line => new Paragraph(new Run(new Text(line) { Space = SpaceProcessingModeValues.Preserve })))
            .ToList();
        Write(filePath, paragraphs, notice);
    }

    private static void Write(string filePath, IEnumerable<Paragraph> paragraphs, string? notice)
    {
        using var document = WordprocessingDocument.Create(filePath, WordprocessingDocumentType.Document);
        var body = new Body(paragraphs);
        if (!string.IsNullOrWhiteSpace(notice))
        {
            body.Append(new Paragraph(new Run(new Text(notice))));
        }

        document.AddMainDocumentPart().Document = new Document(body);
    }
}
