namespace welvatia.Models;

public sealed class SampleCategoryItem
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public bool IsSelected { get; set; }
}
