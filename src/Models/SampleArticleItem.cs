namespace welvatia.Models;

/// <summary>
/// A sample article of one category. <see cref="Text"/> is the plain text used for the preview,
/// copy and export; <see cref="Html"/> is the full body, shown through SampleArticleService.StripHtml.
/// </summary>
public sealed class SampleArticleItem
{
    public string Id { get; set; } = string.Empty;

    public string CategoryName { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Text { get; set; } = string.Empty;

    public string Html { get; set; } = string.Empty;

    public bool IsSelected { get; set; }
}
