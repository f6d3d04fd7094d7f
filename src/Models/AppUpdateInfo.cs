namespace welvatia.Models;

public sealed class AppUpdateInfo
{
    public string VersionText { get; set; } = string.Empty;

    public bool IsForced { get; set; }

    public string DownloadUrl { get; set; } = string.Empty;
}
