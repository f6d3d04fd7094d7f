namespace welvatia.Models;

/// <summary>
/// A material package: a .zip download holding the files named in <see cref="PreviewFiles"/>.
/// </summary>
public sealed class MaterialResourceItem
{
    public string Id { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string CategoryName { get; set; } = string.Empty;

    public string Icon { get; set; } = string.Empty;

    public string DownloadUrl { get; set; } = string.Empty;

    /// <summary>
    /// Names of the files in the package.
    /// </summary>
    public List<string> PreviewFiles { get; set; } = new();

    public bool IsSelected { get; set; }
}
