namespace welvatia.Models;

/// <summary>
/// A material category with its material packages.
/// </summary>
public sealed class MaterialResourceCategoryItem
{
    public string Name { get; set; } = string.Empty;

    public bool IsSelected { get; set; }

    public List<MaterialResourceItem> Items { get; set; } = new();
}
