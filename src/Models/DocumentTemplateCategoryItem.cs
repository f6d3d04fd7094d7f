namespace welvatia.Models;

/// <summary>
/// A document-template category with its templates.
/// </summary>
public sealed class DocumentTemplateCategoryItem
{
    public string Name { get; set; } = string.Empty;

    public bool IsSelected { get; set; }

    public List<DocumentTemplateItem> Items { get; set; } = new();
}
