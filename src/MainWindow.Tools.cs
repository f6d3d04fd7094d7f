using welvatia.Services;

namespace welvatia;

public partial class MainWindow
{
    /// <summary>
    /// Copy extract takes media up to the same 100 MB as video conversion.
    /// </summary>
    private const long CopyExtractMaxMediaBytes = FormatConversionService.MaxVideoBytes;

    private CancellationTokenSource? _voiceToTextCancellationTokenSource;
    private CancellationTokenSource? _copyExtractCancellationTokenSource;
    private CancellationTokenSource? _formatConvertCancellationTokenSource;
    /// <summary>
    /// The document scene of the convert page; null while the page is in video mode.
    /// </summary>
    private FormatConvertScene? _activeDocumentConvertScene;
    private CopyExtractMode _copyExtractMode = CopyExtractMode.ShortVideo;
    private bool _isCopyExtractLoading;

    /// <summary>
    /// Checks the video output radio whose Tag equals the stored format, ignoring case.
    /// </summary>
    private void RestoreVideoOutputFormatSelection()
    {
        foreach (var radioButton in new[]
                 {
                     VideoOutputMp4RadioButton,
                     VideoOutputAviRadioButton,
                     VideoOutputFlvRadioButton,
                     VideoOutputMovRadioButton,
                     VideoOutputMpegRadioButton
                 })
        {
            radioButton.IsChecked = string.Equals(radioButton.Tag as string, _selectedVideoOutputFormat, StringComparison.OrdinalIgnoreCase);
        }
    }
}
