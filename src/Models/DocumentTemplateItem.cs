namespace welvatia.Models;

/// <summary>
/// A downloadable document template (.docx) and the URLs of its preview page images.
/// </summary>
public sealed class DocumentTemplateItem
{
    public string Id { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string CategoryName { get; set; } = string.Empty;

    public string Icon { get; set; } = string.Empty;

    public string DownloadUrl { get; set; } = string.Empty;

    /// <summary>
    /// File type of the template, e.g. "docx".
    /// </summary>
    public string Type { get; set; } = string.Empty;

    /// <summary>
    /// A short opening of the template's text.
    /// </summary>
    public string Sample { get; set; } = string.Empty;

    public List<string> PreviewImages { get; set; } = new();

    public bool IsSelected { get; set; }
}
