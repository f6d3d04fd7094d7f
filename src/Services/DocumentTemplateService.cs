using welvatia.Models;

namespace welvatia.Services;

public sealed class DocumentTemplateService
{
    public static string BuildDownloadUrl(string title) =>
        ApiContext.BaseUrl + "api/templates/download?name=" + Uri.EscapeDataString(title);

    public async Task<IReadOnlyList<DocumentTemplateItem>> GetTemplatesAsync(CancellationToken cancellationToken = default)
    {
        var data = await ApiClient.PostAsync<TemplateList>("api/templates/list", null, cancellationToken);
        return data?.Items ?? [];
    }

    public Task DownloadTemplateAsync(DocumentTemplateItem template, string filePath, CancellationToken cancellationToken = default) =>
        ApiClient.DownloadAsync(template.DownloadUrl, filePath, null, cancellationToken);

    private sealed record TemplateList(List<DocumentTemplateItem>? Items);
}
