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
    private const int InputMaxLength = 3000;
    private const int IndependentSummaryMaxLength = 1000;
    private const double FormatBaseLineHeight = 28;

    // Must differ from "公文写作", which is matched beside it.
    private const string OfficialDocumentWritingCategory = "AI公文写作";

    private static readonly TimeSpan TextGenerationTimeout = TimeSpan.FromMinutes(5);

    private static readonly TimeSpan MediaGenerationTimeout = TimeSpan.FromMinutes(30);

    private static readonly TimeSpan MinEditorScrollInterval = TimeSpan.FromMilliseconds(100);

    private const int ClipboardRetryCount = 3;

    private bool _isLeavingPageCancellation;
    private CancellationTokenSource? _imitationCancellationTokenSource;
    private PolishToolMode _activePolishToolMode = PolishToolMode.Polish;
    private bool _isFormWritingGenerating;
    private RichTextBox? _fontColorTargetEditor;
    private bool _independentOutlineTitleHooked;
    private bool _returnWritingToolToTools;

    // The run of the line being streamed; null at the start of a line.
    private Run? _independentWritingResultRun;

    private static bool HasNonWhiteSpaceText([NotNullWhen(true)] string? value)
    {
        return !string.IsNullOrWhiteSpace(value);
    }

    private bool BlockResultActionWhileGenerating()
    {
        if (!IsAnyGenerationRunning())
        {
            return false;
        }

        MessageBox.Show(this, "正在生成中，请等待生成完成后再操作。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        return true;
    }

    // True means stay.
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

    private bool IsAnyGenerationRunning()
    {
        // Finished runs keep their token source, so a running job is told by its flag, its disabled
        // start button or its loading overlay.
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

    private bool ShouldShowTimeoutMessage(CancellationTokenSource? source)
    {
        // Only a source cancelled by its own timeout gets the message. A catch block may read a
        // field that already holds the next run's fresh source; that one is not cancelled.
        return source is { IsCancellationRequested: true }
               && !_isLeavingPageCancellation
               && !_userCancelledSources.TryGetValue(source, out _);
    }

    private static string GetEditorRichText(RichTextBox editor) =>
        SaveRange(new TextRange(editor.Document.ContentStart, editor.Document.ContentEnd), DataFormats.Xaml);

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

    private static async Task SetClipboardDataAsync(DataObject data, string title)
    {
        // Another program may hold the clipboard for a moment, so a busy clipboard is tried again.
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

    private static SolidColorBrush BrushFromHex(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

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

    private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
    {
        DependencyObject? current = child;
        while (current != null)
        {
            if (current is T match)
            {
                return match;
            }

            // A Run or other content element is not a Visual; VisualTreeHelper would throw for it.
            current = current is Visual or Visual3D
                ? VisualTreeHelper.GetParent(current)
                : current is ContentElement contentElement
                    ? ContentOperations.GetParent(contentElement) ?? LogicalTreeHelper.GetParent(contentElement)
                    : LogicalTreeHelper.GetParent(current);
        }

        return null;
    }

    private void WritingNumberInput_OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = !e.Text.All(char.IsAsciiDigit);
    }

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

    private void ClearWritingInput_OnClick(object sender, RoutedEventArgs e)
    {
        // Each box may still be null when this runs during start-up.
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
