namespace welvatia.Models;

public sealed class DocumentTemplateItem
{
    public string Id { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string CategoryName { get; set; } = string.Empty;

    public string Icon { get; set; } = string.Empty;

    public string DownloadUrl { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;

    public string Sample { get; set; } = string.Empty;

    public List<string> PreviewImages { get; set; } = new();

    public bool IsSelected { get; set; }
}
