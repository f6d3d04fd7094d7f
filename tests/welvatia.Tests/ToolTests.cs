/*
 * Tests VoiceToTextService and FormatConversionService against the stub server. It covers local
 * and remote transcripts, document and video conversion, downloading the result, and the daily
 * free-use limit. Input files are zero-filled and written to a temp folder for each instance, so
 * the assertions depend only on file names and sizes. Dispose puts back the previous user id and
 * deletes the folder.
 */
using welvatia.Services;
using welvatia.Stub;
using Xunit;

namespace welvatia.Tests;

// Each test runs as a fresh user, so the stand-in's daily free uses are its own.
public sealed class ToolTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the id before the
    /// constructor replaces it.
    /// </summary>
    private readonly long _previousUserId = ApiContext.UserId;
    private readonly string _directory = Directory.CreateTempSubdirectory("welvatia-tools-").FullName;

    /// <summary>
    /// Ids drawn from 1,000,000,000 upward cannot meet the fixed ids from 5,000,001 that VipTests
    /// uses.
    /// </summary>
    public ToolTests() => ApiContext.SetUserId(Random.Shared.NextInt64(1_000_000_000, long.MaxValue));

    public void Dispose()
    {
        ApiContext.SetUserId(_previousUserId);
        Directory.Delete(_directory, true);
    }

    [Fact]
    public async Task LocalRecordingConvertsToAStampedTranscriptWithProgress()
    {
        var progress = new Recorder();
        // The file is 35 × 16,000 = 560,000 bytes. The transcript must come back as four lines
        // stamped 00:00, 00:10, 00:20 and 00:30, so the number of lines follows the file length.
        var text = await new VoiceToTextService().ConvertAsync(WriteFile("会议录音.mp3", 35 * 16_000), progress, default);

        // line[..7] takes the seven-character [mm:ss] stamp; a line shorter than seven characters
        // would throw here.
        Assert.Equal(["[00:00]", "[00:10]", "[00:20]", "[00:30]"], text.Split('\n').Select(line => line[..7]));
        Assert.Contains("会议录音.mp3", text);
        // Exactly two progress stages must be reported, in this order.
        Assert.Equal(["上传中...", "识别中..."], progress);
    }

    [Fact]
    public async Task ShortVideoLinkResolvesAndItsMediaConverts()
    {
        var service = new VoiceToTextService();
        // The number at the end of the link becomes the media name, as the 7300123.mp4 assertion
        // below requires.
        var video = await service.ResolveShortVideoAsync("https://v.example.com/video/7300123", default);
        var text = await service.ConvertRemoteAsync(video.PlayAddr, null, default);

        Assert.NotEqual("2", video.Type);
        Assert.StartsWith("[00:00] 《7300123.mp4》", text);
    }

    [Fact]
    public async Task DocumentConversionResultDownloadsAsTheScenesType()
    {
        var service = new FormatConversionService();
        var source = WriteFile("报告.pdf", 2048);
        // The result URL names the output after the source file, with the extension of the scene:
        // here report.pdf becomes report.docx.
        var resultUrl = await service.ConvertDocumentAsync(FormatConvertScene.PdfToWord, source, null, default);
        var target = Path.Combine(_directory, "结果.docx");
        await service.DownloadResultAsync(resultUrl, target, default);

        Assert.EndsWith("/报告.docx", Uri.UnescapeDataString(resultUrl));
        // The downloaded file must match the source byte for byte.
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
    }

    [Fact]
    public async Task VideoConvertsToTheChosenFormat()
    {
        var resultUrl = await new FormatConversionService().ConvertVideoAsync(WriteFile("clip.mp4", 4096), "MOV", null, default);

        // The format name MOV must become a lower-case .mov extension.
        Assert.EndsWith("/clip.mov", resultUrl);
    }

    [Fact]
    public async Task UsedUpDailyLimitThrowsCode400WithTheServersText()
    {
        var service = new FormatConversionService();
        var source = WriteFile("a.docx", 16);
        // Uses up exactly DailyFreeUses conversions, so that the next one goes over the limit.
        for (var i = 0; i < StubState.DailyFreeUses; i++)
        {
            await service.ConvertDocumentAsync(FormatConvertScene.WordToPdf, source, null, default);
        }

        var error = await Assert.ThrowsAsync<FormatConversionApiException>(
            () => service.ConvertDocumentAsync(FormatConvertScene.WordToPdf, source, null, default));
        // FormatConversionApiException carries both the numeric code and the server's message.
        Assert.Equal(400, error.Code);
        Assert.Equal(StubState.UsageLimitMessage, error.Message);
    }

    private string WriteFile(string name, int length)
    {
        var path = Path.Combine(_directory, name);
        File.WriteAllBytes(path, new byte[length]);
        return path;
    }

    /// <summary>
    /// Report adds to the list at once, whereas Progress&lt;T&gt; posts its callback elsewhere and
    /// could let the assertion run before the stages are recorded.
    /// </summary>
    private sealed class Recorder : List<string>, IProgress<string>
    {
        public void Report(string value) => Add(value);
    }
}
