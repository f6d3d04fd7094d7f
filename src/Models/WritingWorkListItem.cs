namespace welvatia.Models;

/// <summary>
/// One saved work ("我的作品") as listed, opened, copied and exported.
/// </summary>
public sealed class WritingWorkListItem
{
    public string Id { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string? ContentXaml { get; set; }
    public string? InputText { get; set; }
}
