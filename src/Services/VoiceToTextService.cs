namespace welvatia.Services;

public sealed record ShortVideoResolveResult(string Type, string PlayAddr);

public sealed class VoiceToTextService
{
    public async Task<string> ConvertAsync(string filePath, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        progress?.Report("上传中...");
        var upload = await ApiClient.UploadAsync("api/files", filePath, cancellationToken);
        return await RecognizeAsync(new { fileId = ApiClient.ReadString(upload, "fileId") }, progress, cancellationToken);
    }

    public Task<string> ConvertRemoteAsync(string mediaUrl, IProgress<string>? progress, CancellationToken cancellationToken) =>
        RecognizeAsync(new { mediaUrl }, progress, cancellationToken);

    public async Task<ShortVideoResolveResult> ResolveShortVideoAsync(string shareUrl, CancellationToken cancellationToken)
    {
        var data = await ApiClient.PostAsync("api/shortvideo/resolve", new { url = shareUrl }, cancellationToken);
        return new ShortVideoResolveResult(ApiClient.ReadString(data, "type"), ApiClient.ReadString(data, "playAddr"));
    }

    private static async Task<string> RecognizeAsync(object body, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        progress?.Report("识别中...");
        var data = await ApiClient.PostAsync("api/asr", body, cancellationToken);
        return ApiClient.ReadString(data, "text");
    }
}
