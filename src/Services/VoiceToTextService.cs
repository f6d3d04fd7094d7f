namespace welvatia.Services;

/// <summary>
/// A resolved short-video share link: Type "2" is an image post (nothing to transcribe), any other
/// type is a video whose media sits at <see cref="PlayAddr"/>.
/// </summary>
public sealed record ShortVideoResolveResult(string Type, string PlayAddr);

/// <summary>
/// Speech to text on the backend. A local file is uploaded first; a remote media URL is passed as
/// it is. The transcript carries [mm:ss] stamps.
/// </summary>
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
