namespace welvatia.Models;

public sealed class MaterialResourceItem
{
    public string Id { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string CategoryName { get; set; } = string.Empty;

    public string Icon { get; set; } = string.Empty;

    public string DownloadUrl { get; set; } = string.Empty;

    public List<string> PreviewFiles { get; set; } = new();

    public bool IsSelected { get; set; }
}
