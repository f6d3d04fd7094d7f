using System.IO;

namespace welvatia.Services;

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

public sealed class FormatConversionApiException : InvalidOperationException
{
    public FormatConversionApiException(int code, string message)
        : base(message)
    {
        Code = code;
    }

    public int Code { get; }
}

public sealed class FormatConversionService
{
    public const long MaxVideoBytes = 100L * 1024 * 1024;

    private static readonly Func<int, string, string, Exception> Error =
        (code, _, message) => new FormatConversionApiException(code, message);

    public Task<string> ConvertDocumentAsync(FormatConvertScene scene, string filePath, IProgress<string>? progress, CancellationToken cancellationToken) =>
        ConvertAsync("api/convert/document", filePath, fileId => new { fileId, scene = scene.ToString() }, progress, cancellationToken);

    public Task<string> ConvertVideoAsync(string filePath, string outputFormat, IProgress<string>? progress, CancellationToken cancellationToken) =>
        ConvertAsync("api/convert/video", filePath, fileId => new { fileId, format = outputFormat.ToLowerInvariant() }, progress, cancellationToken);

    public Task DownloadResultAsync(string resultUrl, string filePath, CancellationToken cancellationToken) =>
        ApiClient.DownloadAsync(resultUrl, filePath, null, cancellationToken);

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
