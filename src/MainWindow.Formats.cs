/*
 * Runs the format-conversion page for documents and videos, and the voice-to-text page.
 * ConfigureFormatConvertPage resets the page for a title. Whether a document or a video conversion
 * runs depends on whether _activeDocumentConvertScene is set, and the same field picks the export
 * extension. A successful conversion stores its result URL in _formatConvertResultUrl, which the
 * export handler later downloads to a path the user picks. Each long operation cancels and
 * replaces its own timeout-bound cancellation source and reports progress strings to a loading
 * overlay.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using welvatia.Services;
using welvatia.Utils;

namespace welvatia;

public partial class MainWindow
{
    /// <summary>
    /// Requires VIP access and a selected file. The file, replace and start buttons stay disabled
    /// until the finally block restores them.
    /// </summary>
    private async void StartFormatConvert_OnClick(object sender, RoutedEventArgs e)
    {
        if (!EnsureVipForFormatConvert())
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_selectedFormatConvertFilePath))
        {
            MessageBox.Show("请先上传文件。", FormatConvertTitleText.Text);
            return;
        }

        // Any earlier conversion is cancelled and its source disposed before a new source with the
        // media timeout replaces it.
        CancelCancellationTokenSource(_formatConvertCancellationTokenSource);
        _formatConvertCancellationTokenSource?.Dispose();
        _isLeavingPageCancellation = false;
        _formatConvertCancellationTokenSource = CreateGenerationCancellationTokenSource(MediaGenerationTimeout);

        FormatConvertFileSelectButton.IsEnabled = false;
        ReplaceFormatConvertFileButton.IsEnabled = false;
        StartFormatConvertButton.IsEnabled = false;
        try
        {
            ShowFormatConvertLoading("准备转换...");
            var progress = new Progress<string>(ShowFormatConvertLoading);
            // A non-null document scene sends the file to ConvertDocumentAsync. A null scene means
            // a video conversion to _selectedVideoOutputFormat.
            var resultUrl = _activeDocumentConvertScene is { } documentConvertScene
                ? await _formatConversionService.ConvertDocumentAsync(documentConvertScene, _selectedFormatConvertFilePath, progress, _formatConvertCancellationTokenSource.Token)
                : await _formatConversionService.ConvertVideoAsync(_selectedFormatConvertFilePath, _selectedVideoOutputFormat, progress, _formatConvertCancellationTokenSource.Token);
            // Passing Timeout.Infinite to CancelAfter turns off the pending timeout once the
            // result arrives. This matters because the export download below reuses this token and
            // would otherwise be cut off when the timer fires.
            _formatConvertCancellationTokenSource.CancelAfter(Timeout.Infinite);
            _formatConvertResultUrl = resultUrl;
            FormatConvertResultUrlText.Text = _formatConvertResultUrl;
            FormatConvertNoteText.Visibility = Visibility.Collapsed;
            FormatConvertResultPanel.Visibility = Visibility.Visible;
            // After success, the download button takes the start button's place, and the result
            // URL panel replaces the note.
            StartFormatConvertButton.Visibility = Visibility.Collapsed;
            DownloadFormatConvertButton.Visibility = Visibility.Visible;
            HideFormatConvertLoading();
            FormatConvertFileSelectButton.IsEnabled = true;
            ReplaceFormatConvertFileButton.IsEnabled = true;
            StartFormatConvertButton.IsEnabled = true;
            MessageBox.Show("转换成功。", FormatConvertTitleText.Text);
        }
        catch (OperationCanceledException)
        {
            // A cancellation shows the timeout notice only when ShouldShowTimeoutMessage allows
            // it; the finally block restores the overlay and buttons either way.
            if (ShouldShowTimeoutMessage(_formatConvertCancellationTokenSource))
            {
                MessageBox.Show("网络超时，请稍后重试。", FormatConvertTitleText.Text);
            }
        }
        catch (Exception exception)
        {
            HideFormatConvertLoading();
            if (!HandleVipOrOilPackageRequired(exception, FormatConvertTitleText.Text))
            {
                MessageBox.Show(FriendlyErrorText.From(exception), FormatConvertTitleText.Text);
            }
        }
        finally
        {
            HideFormatConvertLoading();
            FormatConvertFileSelectButton.IsEnabled = true;
            ReplaceFormatConvertFileButton.IsEnabled = true;
            StartFormatConvertButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Requires a logged-in user, then reloads the session with UserSession.Load so the check reads
    /// the stored state rather than the cached one. Only a VipStatus of "1" passes.
    /// </summary>
    private bool EnsureVipForFormatConvert()
    {
        if (!EnsureLoggedInForFeature())
        {
            return false;
        }

        _userSession = UserSession.Load();
        if (_userSession.VipStatus == "1")
        {
            return true;
        }

        // Opens the VIP window and returns false whatever happens in that window, so the caller's
        // click always ends here.
        OpenVipWindow("101");
        return false;
    }

    /// <summary>
    /// Exports only once a conversion has stored a result URL. The extension follows the current
    /// document scene or the selected video format.
    /// </summary>
    private async void DownloadFormatConvertResult_OnClick(object sender, RoutedEventArgs e)
    {
        if (BlockResultActionWhileGenerating())
        {
            return;
        }

        if (!EnsureVipForResultAction())
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_formatConvertResultUrl))
        {
            MessageBox.Show("暂无可导出的文件。", "导出文件");
            return;
        }

        var extension = GetFormatConvertOutputExtension();
        // The default name is the page title, an underscore and a yyyyMMddHHmmss local timestamp,
        // followed by the extension. With extension "pdf", the filter reads "PDF 文件 (*.pdf)|*.pdf"
        // and then the all-files entry.
        var dialog = new SaveFileDialog
        {
            FileName = $"{FormatConvertTitleText.Text}_{DateTime.Now:yyyyMMddHHmmss}.{extension}",
            DefaultExt = $".{extension}",
            Filter = $"{extension.ToUpperInvariant()} 文件 (*.{extension})|*.{extension}|所有文件 (*.*)|*.*",
            AddExtension = true,
            OverwritePrompt = true
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            ShowFormatConvertLoading("下载中...");
            // Uses the conversion's token when one exists, so cancelling that source also stops
            // the download. Without a source, CancellationToken.None is used and the download
            // cannot be cancelled.
            await _formatConversionService.DownloadResultAsync(_formatConvertResultUrl, dialog.FileName,
                _formatConvertCancellationTokenSource?.Token ?? CancellationToken.None);
            HideFormatConvertLoading();
            MessageBox.Show("导出成功。", "导出文件");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is silent here; the finally block still hides the overlay.
            return;
        }
        catch (Exception exception)
        {
            HideFormatConvertLoading();
            MessageBox.Show(FriendlyErrorText.From(exception), "导出文件");
        }
        finally
        {
            HideFormatConvertLoading();
        }
    }

    /// <summary>
    /// Clears the chosen file and any earlier result, and resets every panel to the layout shown
    /// before an upload. The document labels read _activeDocumentConvertScene, so that field must
    /// be set before this call.
    /// </summary>
    private void ConfigureFormatConvertPage(string title, bool isVideo)
    {
        _selectedFormatConvertFilePath = string.Empty;
        _formatConvertResultUrl = string.Empty;
        FormatConvertTitleText.Text = title;
        FormatConvertSectionTitleText.Text = isVideo ? "视频转换" : "文档转换";
        FormatConvertIconText.Text = isVideo
            ? "MP4"
            : GetDocumentConvertSourceLabel(_activeDocumentConvertScene);
        FormatConvertUploadTipText.Text = isVideo ? "添加视频" : "点击上传文档";
        VideoFormatOptionsPanel.Visibility = isVideo ? Visibility.Visible : Visibility.Collapsed;
        if (isVideo)
        {
            // Only the video page restores the selection of output-format radio buttons.
            RestoreVideoOutputFormatSelection();
        }
        FormatConvertNoteText.Text = isVideo
            ? "注意：\n1.请选择本地视频文件\n2.支持转换为 MP4、AVI、FLV、MOV、MPEG 格式\n3.转换完成后，可以导出文件到本地\n4.仅支持100MB以内的视频文件"
            : $"注意：\n1.支持20MB以内的{GetDocumentConvertSourceLabel(_activeDocumentConvertScene)}文件\n2.转换完成后，可以导出{GetDocumentConvertExportLabel(_activeDocumentConvertScene)}到本地";
        FormatConvertNoteText.Visibility = Visibility.Visible;
        FormatConvertEmptyPanel.Visibility = Visibility.Visible;
        FormatConvertSelectedPanel.Visibility = Visibility.Collapsed;
        FormatConvertResultPanel.Visibility = Visibility.Collapsed;
        StartFormatConvertButton.Visibility = Visibility.Visible;
        DownloadFormatConvertButton.Visibility = Visibility.Collapsed;
        HideFormatConvertLoading();
    }

    private void ShowFormatConvertLoading(string message)
    {
        FormatConvertLoadingText.Text = string.IsNullOrWhiteSpace(message) ? "转换中..." : message;
        FormatConvertLoadingOverlay.Visibility = Visibility.Visible;
    }

    private void HideFormatConvertLoading()
    {
        FormatConvertLoadingOverlay.Visibility = Visibility.Collapsed;
    }

    private string GetFormatConvertOutputExtension()
    {
        // A document scene's extension comes from FormatConversionService rather than from the
        // radio buttons.
        if (_activeDocumentConvertScene is { } documentConvertScene)
        {
            return FormatConversionService.GetOutputExtension(documentConvertScene);
        }

        // For video, the Tag of the first checked radio button wins. If none is checked or its Tag
        // is blank, _selectedVideoOutputFormat is used. The result is lowercased; for example, a
        // Tag of "MOV" gives "mov".
        var selectedFormat = new[]
            {
                VideoOutputMp4RadioButton,
                VideoOutputAviRadioButton,
                VideoOutputFlvRadioButton,
                VideoOutputMovRadioButton,
                VideoOutputMpegRadioButton
            }
            .FirstOrDefault(item => item.IsChecked == true)?
            .Tag as string;
        return (string.IsNullOrWhiteSpace(selectedFormat) ? _selectedVideoOutputFormat : selectedFormat).ToLowerInvariant();
    }

    /// <summary>
    /// Matches the exact page title, so any other title, including differences in case or spacing,
    /// gives null. Elsewhere in this file a null _activeDocumentConvertScene is what selects video
    /// conversion.
    /// </summary>
    private static FormatConvertScene? GetFormatConvertScene(string title)
    {
        return title switch
        {
            "PDF转PPT" => FormatConvertScene.PdfToPpt,
            "PDF转Word" => FormatConvertScene.PdfToWord,
            "PDF转图片" => FormatConvertScene.PdfToImage,
            "PDF转Excel" => FormatConvertScene.PdfToExcel,
            "PPT转PDF" => FormatConvertScene.PptToPdf,
            "PPT转图片" => FormatConvertScene.PptToImage,
            "Word转PDF" => FormatConvertScene.WordToPdf,
            _ => null
        };
    }

    /// <summary>
    /// Builds the open-dialog filter from the source type. Every filter also offers an all-files
    /// entry, and a null scene offers only all files.
    /// </summary>
    private static string GetDocumentConvertFileFilter(FormatConvertScene? scene)
    {
        return scene switch
        {
            FormatConvertScene.PdfToPpt or FormatConvertScene.PdfToWord or FormatConvertScene.PdfToImage or FormatConvertScene.PdfToExcel
                => "PDF 文件 (*.pdf)|*.pdf|所有文件 (*.*)|*.*",
            FormatConvertScene.PptToPdf or FormatConvertScene.PptToImage
                => "PPT 文件 (*.ppt;*.pptx)|*.ppt;*.pptx|所有文件 (*.*)|*.*",
            FormatConvertScene.WordToPdf
                => "Word 文件 (*.doc;*.docx)|*.doc;*.docx|所有文件 (*.*)|*.*",
            _ => "所有文件 (*.*)|*.*"
        };
    }

    /// <summary>
    /// A null scene and every PDF-source scene fall through to "PDF".
    /// </summary>
    private static string GetDocumentConvertSourceLabel(FormatConvertScene? scene)
    {
        return scene switch
        {
            FormatConvertScene.PptToPdf or FormatConvertScene.PptToImage => "PPT",
            FormatConvertScene.WordToPdf => "Word",
            _ => "PDF"
        };
    }

    /// <summary>
    /// Gives the export label used in the note text. Image outputs get a generic phrase, and null
    /// falls back to a generic word for a file.
    /// </summary>
    private static string GetDocumentConvertExportLabel(FormatConvertScene? scene)
    {
        return scene switch
        {
            FormatConvertScene.PdfToPpt => "pptx",
            FormatConvertScene.PdfToWord => "docx",
            FormatConvertScene.PdfToImage or FormatConvertScene.PptToImage => "图片文件",
            FormatConvertScene.PdfToExcel => "xlsx",
            FormatConvertScene.PptToPdf or FormatConvertScene.WordToPdf => "pdf",
            _ => "文件"
        };
    }

    private void SelectVoiceAudio_OnClick(object sender, RoutedEventArgs e)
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

        // Selecting a file clears the status text and hides the overlay. The earlier result stays
        // on screen until a new conversion starts.
        _selectedVoiceAudioPath = dialog.FileName;
        VoiceAudioFileNameText.Text = Path.GetFileName(dialog.FileName);
        VoiceAudioEmptyPanel.Visibility = Visibility.Collapsed;
        VoiceAudioSelectedPanel.Visibility = Visibility.Visible;
        VoiceToTextStatusText.Text = string.Empty;
        HideVoiceToTextLoading();
    }

    private async void StartVoiceToText_OnClick(object sender, RoutedEventArgs e)
    {
        if (!EnsureVipForResultAction())
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_selectedVoiceAudioPath))
        {
            MessageBox.Show("请先上传音视频文件。", "录音转文字");
            return;
        }

        // Follows the same cancel, dispose and replace pattern as the other pages, with the media
        // timeout.
        CancelCancellationTokenSource(_voiceToTextCancellationTokenSource);
        _voiceToTextCancellationTokenSource?.Dispose();
        _isLeavingPageCancellation = false;
        _voiceToTextCancellationTokenSource = CreateGenerationCancellationTokenSource(MediaGenerationTimeout);
        try
        {
            StartVoiceToTextButton.IsEnabled = false;
            StartVoiceToTextButton.Content = "转换中...";
            ShowVoiceToTextLoading("准备转换...");
            // The previous result is cleared after the overlay appears and before the service
            // call, so a failed run leaves the result empty.
            ResetVoiceToTextResult();
            var progress = new Progress<string>(ShowVoiceToTextLoading);
            var response = await _voiceToTextService.ConvertAsync(_selectedVoiceAudioPath, progress, _voiceToTextCancellationTokenSource.Token);
            SetVoiceToTextResult(response);
            VoiceToTextStatusText.Text = "转换完成";
        }
        catch (OperationCanceledException)
        {
            VoiceToTextStatusText.Text = string.Empty;
            if (ShouldShowTimeoutMessage(_voiceToTextCancellationTokenSource))
            {
                MessageBox.Show("网络超时，请稍后重试。", "录音转文字");
            }
        }
        catch (Exception exception)
        {
            VoiceToTextStatusText.Text = string.Empty;
            if (!HandleVipOrOilPackageRequired(exception, "录音转文字"))
            {
                MessageBox.Show(FriendlyErrorText.From(exception), "录音转文字");
            }
        }
        finally
        {
            // Restores the button caption that was changed at the start, whether the run
            // succeeded, was cancelled or failed.
            HideVoiceToTextLoading();
            StartVoiceToTextButton.Content = "开始转换";
            StartVoiceToTextButton.IsEnabled = true;
        }
    }

    private void ShowVoiceToTextLoading(string message)
    {
        // A blank message falls back to the default converting text.
        VoiceToTextLoadingText.Text = string.IsNullOrWhiteSpace(message) ? "转换中..." : message;
        VoiceToTextLoadingOverlay.Visibility = Visibility.Visible;
    }

    private void HideVoiceToTextLoading()
    {
        VoiceToTextLoadingOverlay.Visibility = Visibility.Collapsed;
    }
}
