using welvatia.Services;

namespace welvatia;

public partial class MainWindow
{
    private const long CopyExtractMaxMediaBytes = FormatConversionService.MaxVideoBytes;

    private CancellationTokenSource? _voiceToTextCancellationTokenSource;
    private CancellationTokenSource? _copyExtractCancellationTokenSource;
    private CancellationTokenSource? _formatConvertCancellationTokenSource;
    // Null while the page is in video mode.
    private FormatConvertScene? _activeDocumentConvertScene;
    private CopyExtractMode _copyExtractMode = CopyExtractMode.ShortVideo;
    private bool _isCopyExtractLoading;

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
