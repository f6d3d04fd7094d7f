using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using welvatia.Models;
using welvatia.Services;
using Xunit;

namespace welvatia.Tests;

public class AppShellTests
{
    [Fact]
    public async Task UpdateIsOfferedOnlyWhenTheServedVersionIsNewer()
    {
        try
        {
            await ServeVersion(AppUpdateService.CurrentVersionText, forced: false);
            Assert.Null(await AppUpdateService.CheckForUpdateAsync());

            var update = await ServeVersion(NewerVersion(), forced: true);
            Assert.Equal(NewerVersion(), update!.VersionText);
            Assert.True(update.IsForced);
        }
        finally
        {
            await ServeVersion(string.Empty, forced: false);
        }
    }

    [Fact]
    public async Task DownloadWritesTheServedPackageAndReports100()
    {
        try
        {
            var update = await ServeVersion(NewerVersion(), forced: false);
            var path = AppUpdateService.GetDefaultUpdatePackagePath(update!);
            var progress = new Recorder();

            await AppUpdateService.DownloadUpdateAsync(path, progress);

            Assert.Equal(await StubFixture.Http.GetByteArrayAsync(update!.DownloadUrl), await File.ReadAllBytesAsync(path));
            Assert.Equal(100d, progress.Values[^1]);
        }
        finally
        {
            await ServeVersion(string.Empty, forced: false);
        }
    }

    [Fact]
    public async Task ReportUploadsBothImagesThenSubmitsTextContactAndUrls()
    {
        var service = new ComplaintReportService();
        var urls = new List<string>();
        foreach (var name in new[] { "first.png", "second.png" })
        {
            var path = Path.Combine(StubFixture.DataDirectory, name);
            await File.WriteAllTextAsync(path, name);
            urls.Add(await service.UploadImageAsync(path));
        }

        await service.SubmitAsync("页面无法打开", "13800000005", urls);

        var reports = JsonDocument.Parse(await StubFixture.Http.GetStringAsync(StubFixture.BaseUrl + "__test/feedback")).RootElement.GetProperty("data");
        var report = reports[reports.GetArrayLength() - 1];
        Assert.Equal("页面无法打开", report.GetProperty("content").GetString());
        Assert.Equal("13800000005", report.GetProperty("contact").GetString());
        Assert.Equal(urls, report.GetProperty("images").EnumerateArray().Select(url => url.GetString()));
        Assert.Equal("second.png", await StubFixture.Http.GetStringAsync(urls[1]));
    }

    private static string NewerVersion()
    {
        var current = Version.Parse(AppUpdateService.CurrentVersionText);
        return $"{current.Major}.{current.Minor + 1}.0";
    }

    private static async Task<AppUpdateInfo?> ServeVersion(string version, bool forced)
    {
        using var response = await StubFixture.Http.PostAsJsonAsync(StubFixture.BaseUrl + "__test/update", new { version, isForced = forced.ToString() });
        return await AppUpdateService.CheckForUpdateAsync();
    }

    private sealed class Recorder : IProgress<double>
    {
        public List<double> Values { get; } = [];

        public void Report(double value) => Values.Add(value);
    }
}
