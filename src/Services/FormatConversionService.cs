using System.IO;

namespace welvatia.Services;

/// <summary>
/// The document conversions the tool page offers; the name is sent to the backend as the scene.
/// </summary>
public enum FormatConvertScene
{
    PdfToPpt,
    PdfToWord,
    PdfToImage,
    PdfToExcel,
    PptToPdf,
    PptToImage,
    WordToPdf
}

/// <summary>
/// A conversion refused by the backend. Code 400 with usage-limit text is a used-up daily limit.
/// </summary>
public sealed class FormatConversionApiException : InvalidOperationException
{
    public FormatConversionApiException(int code, string message)
        : base(message)
    {
        Code = code;
    }

    public int Code { get; }
}

/// <summary>
/// Document and video conversion on the backend: the file is uploaded, converted, and the result
/// URL returned for a later download.
/// </summary>
public sealed class FormatConversionService
{
    /// <summary>
    /// Largest video accepted (100 MB); copy extract takes media up to the same size.
    /// </summary>
    public const long MaxVideoBytes = 100L * 1024 * 1024;

    private static readonly Func<int, string, string, Exception> Error =
        (code, _, message) => new FormatConversionApiException(code, message);

    public Task<string> ConvertDocumentAsync(FormatConvertScene scene, string filePath, IProgress<string>? progress, CancellationToken cancellationToken) =>
        ConvertAsync("api/convert/document", filePath, fileId => new { fileId, scene = scene.ToString() }, progress, cancellationToken);

    /// <summary>
    /// <paramref name="outputFormat"/> is a radio Tag such as "MP4"; it is sent in lower case.
    /// </summary>
    public Task<string> ConvertVideoAsync(string filePath, string outputFormat, IProgress<string>? progress, CancellationToken cancellationToken) =>
        ConvertAsync("api/convert/video", filePath, fileId => new { fileId, format = outputFormat.ToLowerInvariant() }, progress, cancellationToken);

    public Task DownloadResultAsync(string resultUrl, string filePath, CancellationToken cancellationToken) =>
        ApiClient.DownloadAsync(resultUrl, filePath, null, cancellationToken);

    /// <summary>
    /// Lower-case extension without a dot; the image scenes give a .zip of page images.
    /// </summary>
    public static string GetOutputExtension(FormatConvertScene scene) => scene switch
    {
        FormatConvertScene.PdfToPpt => "pptx",
        FormatConvertScene.PdfToWord => "docx",
        FormatConvertScene.PdfToExcel => "xlsx",
        FormatConvertScene.PptToPdf or FormatConvertScene.WordToPdf => "pdf",
        FormatConvertScene.PdfToImage or FormatConvertScene.PptToImage => "zip",
        _ => throw new ArgumentOutOfRangeException(nameof(scene))
    };

    public static bool IsVideoTooLarge(string filePath) => new FileInfo(filePath).Length > MaxVideoBytes;

    private static async Task<string> ConvertAsync(
        string path,
        string filePath,
        Func<string, object> body,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report("上传中...");
        var upload = await ApiClient.UploadAsync("api/files", filePath, cancellationToken, Error);
        progress?.Report("转换中...");
        var data = await ApiClient.PostAsync(path, body(ApiClient.ReadString(upload, "fileId")), cancellationToken, Error);
        return ApiClient.ReadString(data, "resultUrl");
    }
}
