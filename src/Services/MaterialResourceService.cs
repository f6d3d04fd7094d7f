using welvatia.Models;

namespace welvatia.Services;

public sealed class MaterialResourceService
{
    public async Task<IReadOnlyList<MaterialResourceCategoryItem>> GetCategoriesAsync(CancellationToken cancellationToken = default)
    {
        var data = await ApiClient.PostAsync<MaterialCatalog>("api/materials/list", null, cancellationToken);
        return data?.Categories ?? [];
    }

    public async Task DownloadMaterialAsync(MaterialResourceItem material, string filePath, CancellationToken cancellationToken = default)
    {
        // A material known only from the bundled catalog has no download link.
        if (string.IsNullOrWhiteSpace(material.DownloadUrl))
        {
            throw new InvalidOperationException("该素材暂未开放下载，请稍后再试。");
        }

        await ApiClient.DownloadAsync(material.DownloadUrl, filePath, null, cancellationToken);
    }

    private sealed record MaterialCatalog(List<MaterialResourceCategoryItem>? Categories);
}
