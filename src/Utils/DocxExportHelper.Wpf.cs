using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace welvatia.Utils;

public static partial class DocxExportHelper
{
    public static void ExportRichText(string filePath, FlowDocument document, string? notice)
    {
        Write(filePath, document.Blocks.OfType<Paragraph>().Select(ToDocxParagraph).ToList(), notice);
    }

    /// <summary>
    /// Loads the stored editor XAML into a document and exports it rich; when there is none, or it
    /// cannot be read, the plain text is exported instead.
    /// </summary>
    public static void ExportDocument(string filePath, string? contentXaml, string content, string? notice)
    {
        if (!string.IsNullOrWhiteSpace(contentXaml))
        {
            var document = new FlowDocument();
            try
            {
                using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(contentXaml));
                new TextRange(document.ContentStart, document.ContentEnd).Load(stream, DataFormats.Xaml);
            }
            catch (Exception)
            {
                document = null;
            }

            if (document != null)
            {
                ExportRichText(filePath, document, notice);
                return;
            }
        }

        ExportPlainText(filePath, content, notice);
    }

    private static W.Paragraph ToDocxParagraph(Paragraph paragraph)
    {
        var result = new W.Paragraph();
        var justification = paragraph.TextAlignment switch
        {
            TextAlignment.Center => W.JustificationValues.Center,
            TextAlignment.Right => W.JustificationValues.Right,
            TextAlignment.Justify => W.JustificationValues.Both,
            _ => (W.JustificationValues?)null
        };
        if (justification != null)
        {
            result.ParagraphProperties = new W.ParagraphProperties(new W.Justification { Val = justification.Value });
        }

        foreach (var run in EnumerateRuns(paragraph.Inlines))
        {
            result.Append(ToDocxRun(run));
        }

        return result;
    }

    private static IEnumerable<Run> EnumerateRuns(InlineCollection inlines)
    {
        foreach (var inline in inlines)
        {
            if (inline is Run run)
            {
                yield return run;
            }
            else if (inline is Span span)
            {
                foreach (var inner in EnumerateRuns(span.Inlines))
                {
                    yield return inner;
                }
            }
            else if (inline is LineBreak)
            {
                yield return new Run("\n");
            }
        }
    }

    private static W.Run ToDocxRun(Run run)
    {
        var properties = new W.RunProperties();
        if (run.FontWeight.ToOpenTypeWeight() >= FontWeights.Bold.ToOpenTypeWeight())
        {
            properties.Append(new W.Bold());
        }

        if (run.FontStyle == FontStyles.Italic)
        {
            properties.Append(new W.Italic());
        }

        var decorations = run.TextDecorations.Concat((run.Parent as Inline)?.TextDecorations ?? []).ToList();
        if (decorations.Any(d => d.Location == TextDecorationLocation.Strikethrough))
        {
            properties.Append(new W.Strike());
        }

        if (run.Foreground is SolidColorBrush { Color: var color } && color != Colors.Black)
        {
            properties.Append(new W.Color { Val = $"{color.R:X2}{color.G:X2}{color.B:X2}" });
        }

        // Word sizes are in half-points; WPF sizes in device-independent pixels (1/96 inch).
        properties.Append(new W.FontSize { Val = ((int)Math.Round(run.FontSize * 72 / 96 * 2)).ToString() });
        if (decorations.Any(d => d.Location == TextDecorationLocation.Underline))
        {
            properties.Append(new W.Underline { Val = W.UnderlineValues.Single });
        }

        var docxRun = new W.Run(properties);
        var lines = run.Text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0)
            {
                docxRun.Append(new W.Break());
            }

            docxRun.Append(new W.Text(lines[i]) { Space = SpaceProcessingModeValues.Preserve });
        }

        return docxRun;
    }
}
