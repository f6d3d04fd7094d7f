using System.Net.Http;
using welvatia.Utils;

namespace welvatia.Services;

public sealed class ComplaintReportService
{
    private static readonly TimeSpan UploadTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan SubmitTimeout = TimeSpan.FromSeconds(15);

    public async Task<string> UploadImageAsync(string localPath)
    {
        using var timeout = new CancellationTokenSource(UploadTimeout);
        var data = await WithChineseErrors(() => ApiClient.UploadAsync("api/feedback/image", localPath, timeout.Token));
        var url = ApiClient.ReadString(data, "url");
        return url.Length > 0 ? url : throw new InvalidOperationException("图片上传失败，请稍后重试。");
    }

    public async Task SubmitAsync(string writing, string contactInformation, IReadOnlyList<string> imageUrls)
    {
        using var timeout = new CancellationTokenSource(SubmitTimeout);
        await WithChineseErrors(() => ApiClient.PostAsync(
            "api/feedback",
            new { content = writing, contact = contactInformation, images = imageUrls },
            timeout.Token));
    }

    private static async Task<T> WithChineseErrors<T>(Func<Task<T>> call)
    {
        try
        {
            return await call();
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            throw new InvalidOperationException(FriendlyErrorText.From(ex), ex);
        }
    }
}
