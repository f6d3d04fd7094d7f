namespace welvatia.Models;

public sealed class SampleArticleItem
{
    public string Id { get; set; } = string.Empty;

    public string CategoryName { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Text { get; set; } = string.Empty;

    public string Html { get; set; } = string.Empty;

    public bool IsSelected { get; set; }
}
