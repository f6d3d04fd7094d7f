using System.IO;
using System.Net.Http;
using welvatia.Models;
using welvatia.Utils;

namespace welvatia.Services;

public static class AppUpdateService
{
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(30);
    private static AppUpdateInfo? _lastUpdate;

    public static string CurrentVersionText => ApiContext.Version;

    /// <summary>
    /// Null when the server's version is not newer than this one; throws when the check fails.
    /// </summary>
    public static async Task<AppUpdateInfo?> CheckForUpdateAsync()
    {
        using var timeout = new CancellationTokenSource(CheckTimeout);
        var info = await ApiClient.PostAsync<AppUpdateInfo>("api/app/version", null, timeout.Token);
        if (info == null || !IsNewer(info.VersionText, CurrentVersionText))
        {
            return null;
        }

        _lastUpdate = info;
        return info;
    }

    public static string GetDefaultUpdatePackagePath(AppUpdateInfo info) =>
        Path.Combine(Path.GetTempPath(), ApiContext.AppDisplayName, $"{ApiContext.AppDisplayName}-setup-{info.VersionText}.exe");

    public static async Task DownloadUpdateAsync(string targetPath, IProgress<double> progress)
    {
        var url = _lastUpdate?.DownloadUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new InvalidOperationException("未获取到更新包地址，请重新检查更新。");
        }

        try
        {
            using var timeout = new CancellationTokenSource(DownloadTimeout);
            await ApiClient.DownloadAsync(url, targetPath, progress, timeout.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            throw new InvalidOperationException(FriendlyErrorText.From(ex), ex);
        }
    }

    /// <summary>
    /// Compares as four-part versions, so "1.2" equals "1.2.0.0".
    /// </summary>
    private static bool IsNewer(string serverVersion, string currentVersion) =>
        Parse(serverVersion) is { } server && Parse(currentVersion) is { } current && server > current;

    private static Version? Parse(string text) =>
        Version.TryParse(text.Trim().TrimStart('V', 'v'), out var v)
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0))
            : null;
}
