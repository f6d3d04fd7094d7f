namespace welvatia.Models;

/// <summary>
/// A sample-article category: a tab on the Example page and an entry on the home page.
/// </summary>
public sealed class SampleCategoryItem
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public bool IsSelected { get; set; }
}
