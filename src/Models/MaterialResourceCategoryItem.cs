namespace welvatia.Models;

public sealed class MaterialResourceCategoryItem
{
    public string Name { get; set; } = string.Empty;

    public bool IsSelected { get; set; }

    public List<MaterialResourceItem> Items { get; set; } = new();
}
