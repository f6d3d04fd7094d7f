namespace welvatia.Models;

public sealed class WritingWorkListItem
{
    public string Id { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string? ContentXaml { get; set; }
    public string? InputText { get; set; }
}
