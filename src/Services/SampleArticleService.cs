using System.Net;
using System.Text.RegularExpressions;
using welvatia.Models;

namespace welvatia.Services;

public sealed class SampleArticleService
{
    private const int PageSize = 20;

    private static readonly Regex LineBreakTags = new(@"<br\s*/?>|</p\s*>|</div\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Tags = new("<[^>]*>", RegexOptions.Compiled);
    private static readonly Regex ExtraLineBreaks = new(@"\n{3,}", RegexOptions.Compiled);

    public async Task<IReadOnlyList<SampleArticleItem>> GetArticlesAsync(
        int categoryId,
        string categoryName,
        int page,
        CancellationToken cancellationToken = default)
    {
        var data = await ApiClient.PostAsync<ArticlePage>(
            "api/samples/list",
            new { categoryId, page, size = PageSize },
            cancellationToken);
        var items = data?.Items ?? [];
        foreach (var item in items)
        {
            item.CategoryName = categoryName;
        }

        return items;
    }

    public static string StripHtml(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return string.Empty;
        }

        var text = LineBreakTags.Replace(html.Replace("\r\n", "\n"), "\n");
        text = WebUtility.HtmlDecode(Tags.Replace(text, string.Empty));
        return ExtraLineBreaks.Replace(text, "\n\n").Trim();
    }

    private sealed record ArticlePage(List<SampleArticleItem>? Items);
}
