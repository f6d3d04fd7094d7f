using welvatia.Models;

namespace welvatia.Services;

/// <summary>
/// Document templates: the remote list (preview images, download links) and the .docx download.
/// </summary>
public sealed class DocumentTemplateService
{
    /// <summary>
    /// Download link of the template with this title.
    /// </summary>
    public static string BuildDownloadUrl(string title) =>
        ApiContext.BaseUrl + "api/templates/download?name=" + Uri.EscapeDataString(title);

    public async Task<IReadOnlyList<DocumentTemplateItem>> GetTemplatesAsync(CancellationToken cancellationToken = default)
    {
        var data = await ApiClient.PostAsync<TemplateList>("api/templates/list", null, cancellationToken);
        return data?.Items ?? [];
    }

    /// <summary>
    /// Writes the template's .docx to <paramref name="filePath"/>.
    /// </summary>
    public Task DownloadTemplateAsync(DocumentTemplateItem template, string filePath, CancellationToken cancellationToken = default) =>
        ApiClient.DownloadAsync(template.DownloadUrl, filePath, null, cancellationToken);

    private sealed record TemplateList(List<DocumentTemplateItem>? Items);
}
