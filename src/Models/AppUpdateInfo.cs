namespace welvatia.Models;

/// <summary>
/// A newer version offered by the server. <see cref="VersionText"/> has no leading "V";
/// <see cref="IsForced"/> means the app cannot be used until it is updated.
/// </summary>
public sealed class AppUpdateInfo
{
    public string VersionText { get; set; } = string.Empty;

    public bool IsForced { get; set; }

    public string DownloadUrl { get; set; } = string.Empty;
}
