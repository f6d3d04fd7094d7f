using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace welvatia;

public partial class MainWindow
{
    /// <summary>
    /// Upper length of the composed writing input and the polish input (the same 3000 as the
    /// imitation source).
    /// </summary>
    private const int InputMaxLength = 3000;
    private const int IndependentSummaryMaxLength = 1000;
    private const double FormatBaseLineHeight = 28;

    /// <summary>
    /// The saved-work category and Home entry of the official-document page. It must differ from
    /// "公文写作", which is matched beside it.
    /// </summary>
    private const string OfficialDocumentWritingCategory = "AI公文写作";

    /// <summary>
    /// A streamed text (article, polish, imitation, PPT outline) is given up after this long.
    /// </summary>
    private static readonly TimeSpan TextGenerationTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Uploads and conversions of audio and video of up to 15 minutes take longer than text.
    /// </summary>
    private static readonly TimeSpan MediaGenerationTimeout = TimeSpan.FromMinutes(30);

    private static readonly TimeSpan MinEditorScrollInterval = TimeSpan.FromMilliseconds(100);

    private const int ClipboardRetryCount = 3;

    /// <summary>
    /// Set when the user confirms leaving a page during a generation, so the cancelled run shows
    /// no timeout message. Each new run clears it.
    /// </summary>
    private bool _isLeavingPageCancellation;
    private CancellationTokenSource? _imitationCancellationTokenSource;
    private PolishToolMode _activePolishToolMode = PolishToolMode.Polish;
    private bool _isFormWritingGenerating;
    private RichTextBox? _fontColorTargetEditor;
    private bool _independentOutlineTitleHooked;
    private bool _returnWritingToolToTools;

    /// <summary>
    /// The run of the line the step wizard's article stream is writing, or null at the start of
    /// a line.
    /// </summary>
    private Run? _independentWritingResultRuns;

    private static bool HasNonWhiteSpaceText([NotNullWhen(true)] string? value)
    {
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// True when any text, PPT or media job is still running; the user is then told to wait.
    /// </summary>
    private bool BlockResultActionWhileGenerating()
    {
        if (!IsAnyGenerationRunning())
        {
            return false;
        }

        MessageBox.Show(this, "正在生成中，请等待生成完成后再操作。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        return true;
    }

    /// <summary>
    /// True means stay. With nothing running it returns false at once. Otherwise the user
    /// confirms: Cancel stays, OK cancels every running job quietly and returns false.
    /// </summary>
    private bool ConfirmLeaveWhileGenerating(string message)
    {
        if (!IsAnyGenerationRunning())
        {
            return false;
        }

        if (MessageBox.Show(this, message, "提示", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return true;
        }

        _isLeavingPageCancellation = true;
        CancelCancellationTokenSource(_writingCancellationTokenSource);
        CancelCancellationTokenSource(_imitationCancellationTokenSource);
        CancelCancellationTokenSource(_aipptCancellationTokenSource);
        CancelCancellationTokenSource(_voiceToTextCancellationTokenSource);
        CancelCancellationTokenSource(_copyExtractCancellationTokenSource);
        CancelCancellationTokenSource(_formatConvertCancellationTokenSource);
        return false;
    }

    /// <summary>
    /// Finished runs keep their token source, so a running job is recognised by the state each
    /// flow shows while it runs: its flag, its disabled start button or its loading overlay.
    /// </summary>
    private bool IsAnyGenerationRunning()
    {
        return _isFormWritingGenerating
               || _isAipptGenerating
               || _isAipptWebViewGenerating
               || _isCopyExtractLoading
               || StartWritingButton is { IsEnabled: false }
               || StartPolishButton is { IsEnabled: false }
               || IndependentLoadingOverlay is { Visibility: Visibility.Visible }
               || ImitationLoadingOverlay is { Visibility: Visibility.Visible }
               || VoiceToTextLoadingOverlay is { Visibility: Visibility.Visible }
               || FormatConvertLoadingOverlay is { Visibility: Visibility.Visible }
               || KeywordExtractLoadingOverlay is { Visibility: Visibility.Visible };
    }

    /// <summary>
    /// Marks the source as cancelled by the user before cancelling it, so its run shows no
    /// timeout message. A null or already disposed source is ignored.
    /// </summary>
    private void CancelCancellationTokenSource(CancellationTokenSource? source)
    {
        if (source == null)
        {
            return;
        }

        _userCancelledSources.AddOrUpdate(source, true);
        try
        {
            source.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private static CancellationTokenSource CreateGenerationCancellationTokenSource(TimeSpan timeout)
    {
        return new CancellationTokenSource(timeout);
    }

    /// <summary>
    /// Only a source that has actually been cancelled, by its own timeout rather than by the user
    /// or by leaving the page, gets the timeout message. A catch block may read a field that
    /// already holds the next run's fresh source; that source is not cancelled and stays silent.
    /// </summary>
    private bool ShouldShowTimeoutMessage(CancellationTokenSource? source)
    {
        return source is { IsCancellationRequested: true }
               && !_isLeavingPageCancellation
               && !_userCancelledSources.TryGetValue(source, out _);
    }

    /// <summary>
    /// The whole document as XAML text, stored with saved works and compared with string.Equals.
    /// </summary>
    private static string GetEditorRichText(RichTextBox editor)
    {
        var range = new TextRange(editor.Document.ContentStart, editor.Document.ContentEnd);
        using var stream = new MemoryStream();
        range.Save(stream, DataFormats.Xaml);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Loads XAML text saved by GetEditorRichText into the editor. Blank or unreadable text gives
    /// false, and the caller then shows the plain text instead.
    /// </summary>
    private static bool TryApplyEditorRichText(RichTextBox editor, string? richText)
    {
        if (string.IsNullOrWhiteSpace(richText))
        {
            return false;
        }

        try
        {
            var range = new TextRange(editor.Document.ContentStart, editor.Document.ContentEnd);
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(richText));
            range.Load(stream, DataFormats.Xaml);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Copies the editor as RTF, XAML and plain text, so pasting into Word keeps the formatting.
    /// </summary>
    private async Task CopyEditorAsRichTextAsync(RichTextBox editor, string title)
    {
        var range = new TextRange(editor.Document.ContentStart, editor.Document.ContentEnd);
        var text = range.Text.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            MessageBox.Show("暂无可复制的内容。", title);
            return;
        }

        var data = new DataObject();
        data.SetData(DataFormats.Rtf, SaveRange(range, DataFormats.Rtf));
        data.SetData(DataFormats.Xaml, SaveRange(range, DataFormats.Xaml));
        data.SetData(DataFormats.UnicodeText, text);
        await SetClipboardDataAsync(data, title);
    }

    private async Task CopyTextToClipboardAsync(string text, string title)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            MessageBox.Show("暂无可复制的内容。", title);
            return;
        }

        var data = new DataObject();
        data.SetData(DataFormats.UnicodeText, text);
        await SetClipboardDataAsync(data, title);
    }

    private static string SaveRange(TextRange range, string dataFormat)
    {
        using var stream = new MemoryStream();
        range.Save(stream, dataFormat);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Another program may hold the clipboard open for a moment, so a busy clipboard is tried
    /// again a few times before the copy is reported as failed.
    /// </summary>
    private static async Task SetClipboardDataAsync(DataObject data, string title)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                Clipboard.SetDataObject(data, true);
                MessageBox.Show("已复制到剪贴板。", title);
                return;
            }
            catch (ExternalException) when (attempt < ClipboardRetryCount)
            {
                await Task.Delay(150);
            }
            catch (ExternalException)
            {
                MessageBox.Show("复制失败，剪贴板正被占用，请稍后重试。", title);
                return;
            }
        }
    }

    /// <summary>
    /// A frozen brush for a colour such as "#F23728".
    /// </summary>
    private static SolidColorBrush BrushFromHex(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Depth-first search of the visual tree below root, for example the ScrollViewer inside a
    /// RichTextBox's template.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < count; index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T match)
            {
                return match;
            }

            var descendant = FindDescendant<T>(child);
            if (descendant != null)
            {
                return descendant;
            }
        }

        return null;
    }

    /// <summary>
    /// The element itself or its nearest ancestor of type T. A Run or other content element is
    /// not a Visual, so its parent is taken from the content tree instead of VisualTreeHelper,
    /// which would throw for it.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
    {
        DependencyObject? current = child;
        while (current != null)
        {
            if (current is T match)
            {
                return match;
            }

            current = current is Visual or Visual3D
                ? VisualTreeHelper.GetParent(current)
                : current is ContentElement contentElement
                    ? ContentOperations.GetParent(contentElement) ?? LogicalTreeHelper.GetParent(contentElement)
                    : LogicalTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// Number fields accept typed digits only.
    /// </summary>
    private void WritingNumberInput_OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = !e.Text.All(char.IsAsciiDigit);
    }

    /// <summary>
    /// A paste into a number field goes through only when the pasted text is all digits.
    /// </summary>
    private void WritingNumberInput_OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        var text = e.DataObject.GetDataPresent(DataFormats.UnicodeText)
            ? e.DataObject.GetData(DataFormats.UnicodeText) as string
            : null;
        if (string.IsNullOrEmpty(text) || !text.All(char.IsAsciiDigit))
        {
            e.CancelCommand();
        }
    }

    /// <summary>
    /// Empties the official-document inputs and the input composed from them. Each box may still
    /// be null when this runs during start-up.
    /// </summary>
    private void ClearWritingInput_OnClick(object sender, RoutedEventArgs e)
    {
        WritingTopicBox?.Clear();
        WritingOccasionBox?.Clear();
        WritingAudienceBox?.Clear();
        WritingWordCountBox?.Clear();
        WritingPurposeBox?.Clear();
        WritingKeyInfoBox?.Clear();
        GwWritingInputBox?.Clear();
        UpdateWritingInputCount();
    }
}
