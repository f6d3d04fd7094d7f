/*
 * Turns either a short-video share link or a chosen local audio or video file into transcript text
 * on the copy-extract page. A tab button's Tag selects a CopyExtractMode, and SetCopyExtractMode
 * swaps the link and file panels, after which UpdateCopyExtractState works out whether the start
 * button may be enabled. On start, a link is first resolved through _voiceToTextService into a
 * direct media URL; then either that URL or the local path is sent for conversion under a
 * timeout-bound source kept in _copyExtractCancellationTokenSource. The loading overlay and the
 * _isCopyExtractLoading flag always change together, so the start button stays disabled while work
 * runs. The file also maps error messages to user-facing text and updates the keyword-extract
 * input and overlay.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Media;
using QRCoder;
using System.Windows.Controls.Primitives;
using welvatia.Utils;

namespace welvatia;

public partial class MainWindow
{
    /// <summary>
    /// Does nothing while a generation is running. Otherwise it clears the page state before
    /// switching navigation back to Tools, so the next visit starts empty.
    /// </summary>
    private void BackToToolsFromCopyExtract_OnClick(object sender, RoutedEventArgs e)
    {
        if (BlockResultActionWhileGenerating())
        {
            return;
        }

        ResetCopyExtractWorkspace();
        SetActivePrimaryNav("Tools", null);
    }

    private void CopyExtractTab_OnClick(object sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag string parses as a CopyExtractMode member name changes the mode.
        // Any other sender or tag is ignored, so the Tag values in the markup must match the enum
        // names.
        if (sender is Button { Tag: string tag } &&
            Enum.TryParse<CopyExtractMode>(tag, out var mode))
        {
            SetCopyExtractMode(mode);
        }
    }

    private void CopyExtractLinkInputTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateCopyExtractState();
    }

    private void ClearCopyExtractInput_OnClick(object sender, RoutedEventArgs e)
    {
        // Clearing a box that is already empty raises no TextChanged, so the state is also
        // refreshed explicitly.
        CopyExtractLinkInputTextBox.Clear();
        UpdateCopyExtractState();
    }

    private void SelectCopyExtractFile_OnClick(object sender, RoutedEventArgs e)
    {
        SelectCopyExtractMedia();
    }

    /// <summary>
    /// Link mode runs in two stages: resolve the share link to a playable URL, then convert it.
    /// directMediaUrl stays null unless a resolve succeeds, and that null is what later selects the
    /// local-file conversion.
    /// </summary>
    private async void StartCopyExtract_OnClick(object sender, RoutedEventArgs e)
    {
        if (!EnsureVipForResultAction())
        {
            return;
        }

        string? directMediaUrl = null;
        string sourcePath;

        switch (_copyExtractMode)
        {
            case CopyExtractMode.ShortVideo:
                // Blank input skips URL extraction. An empty or whitespace result from
                // ExtractFirstHttpUrl stops here with a prompt and changes no state.
                var externalUrl = HasNonWhiteSpaceText(CopyExtractLinkInputTextBox.Text)
                    ? ExtractFirstHttpUrl(CopyExtractLinkInputTextBox.Text)
                    : string.Empty;
                if (string.IsNullOrWhiteSpace(externalUrl))
                {
                    MessageBox.Show("请输入正确的链接。", "文案提取");
                    return;
                }

                // sourcePath is not used on the link path, but it must be assigned before the
                // shared conversion code below.
                sourcePath = string.Empty;
                try
                {
                    StartCopyExtractButton.IsEnabled = false;
                    ShowCopyExtractLoading("解析链接中...");
                    // Cancels and disposes any earlier extraction's source and resets the
                    // leaving-page flag, so the resolve call gets its own timeout-bound token.
                    CancelCancellationTokenSource(_copyExtractCancellationTokenSource);
                    _copyExtractCancellationTokenSource?.Dispose();
                    _isLeavingPageCancellation = false;
                    _copyExtractCancellationTokenSource = CreateGenerationCancellationTokenSource(MediaGenerationTimeout);
                    var resolveResult = await _voiceToTextService.ResolveShortVideoAsync(externalUrl, _copyExtractCancellationTokenSource.Token);
                    // A resolve result whose Type is "2" is rejected by throwing, which sends it
                    // to the catch below so its message is shown.
                    if (resolveResult.Type == "2")
                    {
                        throw new InvalidOperationException("不支持图文视频！");
                    }

                    directMediaUrl = resolveResult.PlayAddr;
                }
                catch (Exception exception)
                {
                    // Any resolve failure, cancellation included, ends the click here. The overlay
                    // and button are restored by hand because the finally block further down is
                    // not reached on this path. VIP and package errors get their own handling, and
                    // other errors are shown through FormatWritingErrorMessage.
                    HideCopyExtractLoading();
                    StartCopyExtractButton.IsEnabled = true;
                    if (!HandleVipOrOilPackageRequired(exception, "文案提取"))
                    {
                        MessageBox.Show(FormatWritingErrorMessage(exception), "文案提取");
                    }
                    return;
                }
                break;
            case CopyExtractMode.LocalMedia:
                sourcePath = _selectedCopyExtractMediaPath;
                if (string.IsNullOrWhiteSpace(sourcePath))
                {
                    MessageBox.Show("请先选择音视频文件。", "文案提取");
                    return;
                }
                break;
            default:
                return;
        }

        // A new cancellation source with a fresh timeout is created for the conversion stage, so
        // the time spent resolving a link does not count against it.
        CancelCancellationTokenSource(_copyExtractCancellationTokenSource);
        _copyExtractCancellationTokenSource?.Dispose();
        _isLeavingPageCancellation = false;
        _copyExtractCancellationTokenSource = CreateGenerationCancellationTokenSource(MediaGenerationTimeout);

        try
        {
            StartCopyExtractButton.IsEnabled = false;
            // The first overlay text depends on the path: a local file is uploaded, while a remote
            // URL is only submitted.
            ShowCopyExtractLoading(directMediaUrl == null ? "上传中..." : "任务提交中...");
            CopyExtractStatusText.Text = string.Empty;
            // A Progress<string> created on the UI thread posts each report from the service back
            // to that thread, so ShowCopyExtractLoading can update controls directly.
            var progress = new Progress<string>(ShowCopyExtractLoading);
            var resultText = directMediaUrl == null
                ? await _voiceToTextService.ConvertAsync(sourcePath, progress, _copyExtractCancellationTokenSource.Token)
                : await _voiceToTextService.ConvertRemoteAsync(directMediaUrl, progress, _copyExtractCancellationTokenSource.Token);
            // Timestamps are removed before display. The empty-state refresh is called explicitly
            // because assigning the same text again raises no TextChanged.
            CopyExtractResultTextBox.Text = RemoveTranscriptionTimestamps(resultText);
            UpdateCopyExtractResultEmptyState();
        }
        catch (OperationCanceledException)
        {
            CopyExtractStatusText.Text = string.Empty;
            // On cancellation, a timeout notice appears only when ShouldShowTimeoutMessage returns
            // true for this source; any other cancellation ends silently.
            if (ShouldShowTimeoutMessage(_copyExtractCancellationTokenSource))
            {
                MessageBox.Show("网络超时，请稍后重试。", "文案提取");
            }
        }
        catch (Exception exception)
        {
            if (!HandleVipOrOilPackageRequired(exception, "文案提取"))
            {
                MessageBox.Show(FormatWritingErrorMessage(exception), "文案提取");
            }
        }
        finally
        {
            // Runs after success, cancellation or error in the conversion stage. It leaves the
            // overlay hidden and the button state recomputed from the current input.
            HideCopyExtractLoading();
            StartCopyExtractButton.IsEnabled = true;
            UpdateCopyExtractState();
        }
    }

    /// <summary>
    /// A null message becomes an empty string, and the rest is trimmed. Text containing either of
    /// the first two Chinese terms is returned unchanged. Text containing the English or detection
    /// keywords is replaced by one fixed Chinese notice, and anything else is returned as it is.
    /// For example, "Sensitive word found" matches case-insensitively and becomes the fixed notice.
    /// </summary>
    private static string FormatWritingErrorMessage(Exception exception)
    {
        var message = exception.Message?.Trim() ?? string.Empty;
        if (message.Contains("敏感词", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("违规", StringComparison.OrdinalIgnoreCase))
        {
            return message;
        }

        if (message.Contains("sensitive", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("illegal", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("bad word", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("内容检测", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("文本检测", StringComparison.OrdinalIgnoreCase))
        {
            return "文本包含敏感内容，暂时无法生成，请修改后重试。";
        }

        return message;
    }

    /// <summary>
    /// Checks phrases in order: empty text or a recognition, short-text or parameter phrase first,
    /// then timeout, then any generic error, failed or failure word. The order matters: "recognize
    /// error" takes the first branch even though it also contains "error". Text that matches
    /// nothing is returned trimmed, and null is treated as empty.
    /// </summary>
    private static string ToChineseKeywordError(string message)
    {
        var text = message?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text) ||
            text.Contains("recognize error", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("recognition error", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("short text", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("invalid parameter", StringComparison.OrdinalIgnoreCase))
        {
            return "文案内容过短或无法识别，请输入更完整的中文文案后重试。";
        }

        if (text.Contains("timeout", StringComparison.OrdinalIgnoreCase))
        {
            return "关键词提取超时，请稍后重试。";
        }

        if (text.Contains("error", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("failed", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("failure", StringComparison.OrdinalIgnoreCase))
        {
            return "关键词提取失败，请稍后重试。";
        }

        return text;
    }

    private void UpdateKeywordExtractInputState()
    {
        // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane
        // counts as two. The placeholder is shown only for an empty box.
        var count = KeywordExtractInputTextBox.Text?.Length ?? 0;
        KeywordExtractCountText.Text = $"字数：{count}";
        KeywordExtractPlaceholderText.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowKeywordExtractLoading(string message)
    {
        // A blank message falls back to the default loading text.
        KeywordExtractLoadingText.Text = string.IsNullOrWhiteSpace(message) ? "提取中..." : message;
        KeywordExtractLoadingOverlay.Visibility = Visibility.Visible;
    }

    private void HideKeywordExtractLoading()
    {
        KeywordExtractLoadingOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Changing the mode changes only visibility and labels. The link text and the chosen file path
    /// are kept, so switching back shows them again. The three updates must come after the field is
    /// assigned, because each one reads _copyExtractMode.
    /// </summary>
    private void SetCopyExtractMode(CopyExtractMode mode)
    {
        _copyExtractMode = mode;
        var isExternal = mode == CopyExtractMode.ShortVideo;
        CopyExtractTextInputPanel.Visibility = isExternal ? Visibility.Visible : Visibility.Collapsed;
        CopyExtractFileSelectPanel.Visibility = isExternal ? Visibility.Collapsed : Visibility.Visible;
        CopyExtractTipText.Visibility = Visibility.Visible;
        CopyExtractFileAddLabel.Text = "上传音视频文件";
        CopyExtractTipText.Text = isExternal
            ? "注：文案提取只支持视频中的语音文案提取，视频时长不超过15分钟，不支持图文中文案提取。"
            : "注：音视频限制大小100MB内，时长15分钟内。";
        UpdateCopyExtractTabState();
        UpdateCopyExtractFileState();
        UpdateCopyExtractState();
    }

    private void UpdateCopyExtractTabState()
    {
        SetCopyExtractTabVisual(CopyExtractLinkTabText, CopyExtractLinkIndicator, _copyExtractMode == CopyExtractMode.ShortVideo);
        SetCopyExtractTabVisual(CopyExtractMediaTabText, CopyExtractMediaIndicator, _copyExtractMode == CopyExtractMode.LocalMedia);
    }

    private static void SetCopyExtractTabVisual(TextBlock textBlock, Border indicator, bool isActive)
    {
        textBlock.FontWeight = isActive ? FontWeights.SemiBold : FontWeights.Normal;
        // The active tab gets a new brush on every call; the inactive tab uses the shared
        // transparent brush.
        indicator.Background = isActive
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF4A58"))
            : Brushes.Transparent;
    }

    private void UpdateCopyExtractFileState()
    {
        // The file name is shown only in LocalMedia mode. In link mode the empty string brings the
        // empty panel back even if a file was chosen earlier.
        var fileName = _copyExtractMode == CopyExtractMode.LocalMedia
            ? GetSafeFileName(_selectedCopyExtractMediaPath)
            : string.Empty;
        var hasFile = !string.IsNullOrWhiteSpace(fileName);
        CopyExtractFileEmptyPanel.Visibility = hasFile ? Visibility.Collapsed : Visibility.Visible;
        CopyExtractFileSelectedPanel.Visibility = hasFile ? Visibility.Visible : Visibility.Collapsed;
        CopyExtractSelectedFileNameText.Text = fileName;
    }

    private void UpdateCopyExtractState()
    {
        CopyExtractLinkPlaceholderText.Visibility = string.IsNullOrWhiteSpace(CopyExtractLinkInputTextBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Link mode needs non-blank text and file mode needs a chosen path. An unrecognised mode
        // never enables the button, and no mode enables it while loading.
        var hasInput = _copyExtractMode switch
        {
            CopyExtractMode.ShortVideo => HasNonWhiteSpaceText(CopyExtractLinkInputTextBox.Text),
            CopyExtractMode.LocalMedia => !string.IsNullOrWhiteSpace(_selectedCopyExtractMediaPath),
            _ => false
        };
        StartCopyExtractButton.IsEnabled = hasInput && !_isCopyExtractLoading;
    }

    private void ShowCopyExtractLoading(string message)
    {
        // The flag is set before UpdateCopyExtractState so that the recompute sees the loading
        // state and disables the start button.
        _isCopyExtractLoading = true;
        CopyExtractLoadingText.Text = string.IsNullOrWhiteSpace(message) ? "提取中..." : message;
        CopyExtractLoadingOverlay.Visibility = Visibility.Visible;
        UpdateCopyExtractState();
    }

    private void HideCopyExtractLoading()
    {
        _isCopyExtractLoading = false;
        CopyExtractLoadingOverlay.Visibility = Visibility.Collapsed;
        UpdateCopyExtractState();
    }

    private void SelectCopyExtractMedia()
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择音视频文件",
            Filter = "音视频文件 (*.mp3;*.mp4;*.m4a;*.wav;*.aac;*.flac;*.wma;*.mov;*.avi;*.mkv;*.wmv)|*.mp3;*.mp4;*.m4a;*.wav;*.aac;*.flac;*.wma;*.mov;*.avi;*.mkv;*.wmv|所有文件 (*.*)|*.*"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // An oversized file is rejected before it replaces the current selection, so the previous
        // choice stays in place.
        if (!EnsureCopyExtractFileSize(dialog.FileName))
        {
            return;
        }

        _selectedCopyExtractMediaPath = dialog.FileName;
        UpdateCopyExtractFileState();
        UpdateCopyExtractState();
    }

    private bool EnsureCopyExtractFileSize(string path)
    {
        var file = new FileInfo(path);
        // Compares the size on disk in bytes with CopyExtractMaxMediaBytes; a file exactly at the
        // limit is accepted.
        if (file.Length > CopyExtractMaxMediaBytes)
        {
            MessageBox.Show("文件大小不能超过100MB。", "文案提取");
            return false;
        }

        return true;
    }

    private void CopyExtractResultTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateCopyExtractResultEmptyState();
    }

    private async void CopyCopyExtractResult_OnClick(object sender, RoutedEventArgs e)
    {
        if (BlockResultActionWhileGenerating())
        {
            return;
        }

        if (!EnsureVipForResultAction())
        {
            return;
        }

        // The trimmed text is both checked and copied, so leading and trailing whitespace never
        // reaches the clipboard.
        var text = CopyExtractResultTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            MessageBox.Show("暂无可复制的内容。", "复制");
            return;
        }
        await CopyTextToClipboardAsync(text, "复制");
    }
}
