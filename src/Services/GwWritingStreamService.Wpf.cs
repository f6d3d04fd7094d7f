using System.Text;
using System.Windows.Controls;
using System.Windows.Documents;
using welvatia.Utils;

namespace welvatia.Services;

public sealed partial class GwWritingStreamService
{
    public async Task GenerateArticleAsync(
        string promptId,
        IReadOnlyList<string> conditions,
        RichTextBox editor,
        Action<string> appendElementText,
        Action insertDivider,
        Func<Run?> getCurrentRun,
        Action<Run?> setCurrentRun,
        Action<string> onDelta,
        Action<string> onErrorDetails,
        bool renderMarkup,
        CancellationToken cancellationToken)
    {
        // With renderMarkup a line's leading "#" marks wait for its first real character and go on with it.
        var lineStart = new StringBuilder();
        setCurrentRun(null);

        void AppendSegment(string segment)
        {
            if (segment.Length == 0)
            {
                return;
            }

            if (renderMarkup && getCurrentRun() is null)
            {
                segment = lineStart.Append(segment).ToString();
                if (segment.TrimStart('#', ' ', '\t', '　').Length == 0)
                {
                    return;
                }

                lineStart.Clear();
            }

            appendElementText(segment);
            setCurrentRun((editor.Document.Blocks.LastBlock as Paragraph)?.Inlines.LastInline as Run);
        }

        void Render(string text)
        {
            var lines = text.Replace("\r", string.Empty).Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                if (i > 0)
                {
                    // Blank lines make no empty paragraphs: a divider only ends a line that has text.
                    if (getCurrentRun() is not null)
                    {
                        insertDivider();
                    }

                    setCurrentRun(null);
                    lineStart.Clear();
                }

                AppendSegment(lines[i]);
            }
        }

        using var appender = new StreamingTextAppender(editor.Dispatcher, Render, 100);
        try
        {
            await StreamAsync(
                GeneratePath,
                new { promptId, content = string.Empty, conditions },
                delta =>
                {
                    appender.Append(delta);
                    onDelta(delta);
                },
                cancellationToken);
            appender.Flush();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            appender.Flush();
            onErrorDetails(ex.Message);
            throw;
        }
    }
}
