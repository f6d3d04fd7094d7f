using System.Text;
using System.Windows.Controls;
using System.Windows.Documents;
using welvatia.Utils;

namespace welvatia.Services;

public sealed partial class GwWritingStreamService
{
    /// <summary>
    /// Streams an article into <paramref name="editor"/> on its UI thread: each line break ends the
    /// current paragraph through <paramref name="insertDivider"/>, text goes through
    /// <paramref name="appendElementText"/>, and the run being written is tracked through
    /// <paramref name="getCurrentRun"/>/<paramref name="setCurrentRun"/> (null at the start of a line).
    /// With <paramref name="renderMarkup"/> the "#" heading marks at a line's start are not written.
    /// Text already shown stays when the stream fails or is cancelled; a failure's message goes to
    /// <paramref name="onErrorDetails"/> before it is rethrown.
    /// </summary>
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
        // Marks held back at a line's start until the line's first real character arrives.
        var lineStart = new StringBuilder();

        void AppendSegment(string segment)
        {
            if (segment.Length == 0)
            {
                return;
            }

            if (renderMarkup && getCurrentRun() is null)
            {
                lineStart.Append(segment);
                segment = lineStart.ToString().TrimStart('#', ' ', '\t', '　');
                if (segment.Length == 0)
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
