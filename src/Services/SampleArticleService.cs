using System.Net;
using System.Text.RegularExpressions;
using welvatia.Models;

namespace welvatia.Services;

/// <summary>
/// Sample articles of the Example page, one category and page at a time.
/// </summary>
public sealed class SampleArticleService
{
    private const int PageSize = 20;

    private static readonly Regex LineBreakTags = new(@"<br\s*/?>|</p\s*>|</div\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Tags = new("<[^>]*>", RegexOptions.Compiled);
    private static readonly Regex ExtraLineBreaks = new(@"\n{3,}", RegexOptions.Compiled);

    /// <summary>
    /// Fetches one page of the category's articles, each stamped with <paramref name="categoryName"/>.
    /// </summary>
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

    /// <summary>
    /// Turns an article body into plain text: line breaks, paragraph and block ends become new
    /// lines, other tags go, entities are decoded, and runs of blank lines shrink to one.
    /// </summary>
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
