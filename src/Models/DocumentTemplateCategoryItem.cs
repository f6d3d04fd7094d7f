namespace welvatia.Models;

public sealed class DocumentTemplateCategoryItem
{
    public string Name { get; set; } = string.Empty;

    public bool IsSelected { get; set; }

    public List<DocumentTemplateItem> Items { get; set; } = new();
}
