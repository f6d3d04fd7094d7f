using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace welvatia.Utils;

/// <summary>
/// Word (.docx) export of results. The rich-text part, which reads a WPF FlowDocument, is in
/// DocxExportHelper.Wpf.cs.
/// </summary>
public static partial class DocxExportHelper
{
    private const int TitleFromContentLength = 20;
    private const int MaxFileNameLength = 60;

    /// <summary>
    /// "title_yyyyMMddHHmmss.ext": the sanitised title, else the start of the content, else "文档".
    /// </summary>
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

    /// <summary>
    /// Replaces the characters a file name cannot hold with "_", keeps at most 60 characters and
    /// drops trailing dots; a blank name gives "".
    /// </summary>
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

    /// <summary>
    /// One paragraph per line, then the notice as a last paragraph when one is given.
    /// </summary>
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
