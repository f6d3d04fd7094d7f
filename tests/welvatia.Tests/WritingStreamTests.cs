/*
 * Tests the streaming and one-shot writing calls of GwWritingStreamService against the stub
 * server. It covers form-driven and free-text generation, summary and outline, polish, rewrite,
 * proofread, imitation and the daily use limit. Streaming calls hand over text through a callback;
 * CollectAsync gathers the pieces so a test can check the joined text and that it came in more
 * than one chunk. Each test runs under a random user id that Dispose puts back, so its daily count
 * starts at zero.
 */
using welvatia.Services;
using welvatia.Stub;
using Xunit;

namespace welvatia.Tests;

// Each test runs as a fresh user, so the stand-in's daily free count starts anew.
public sealed class WritingStreamTests : IDisposable
{
    private readonly long _previousUserId = ApiContext.UserId;
    private readonly GwWritingStreamService _service = new();

    /// <summary>
    /// Ids from 1,000,000,000 upward stay clear of the fixed ids VipTests uses.
    /// </summary>
    public WritingStreamTests() => ApiContext.SetUserId(Random.Shared.NextInt64(1_000_000_000, long.MaxValue));

    public void Dispose() => ApiContext.SetUserId(_previousUserId);

    /// <summary>
    /// Takes any streaming call as a lambda that receives the delta callback, and returns the
    /// joined text together with the chunk count.
    /// </summary>
    private static async Task<(string Text, int Chunks)> CollectAsync(Func<Action<string>, Task> stream)
    {
        var chunks = new List<string>();
        // List.Add is the callback, so pieces are kept in the order they arrive.
        await stream(chunks.Add);
        return (string.Concat(chunks), chunks.Count);
    }

    [Fact]
    public async Task FormWritingStreamsTextBuiltFromListOrMapConditions()
    {
        // The cast gives the collection expression a target type inside the anonymous object; each
        // list entry must appear in the output.
        var (listText, listChunks) = await CollectAsync(onDelta => _service.StreamGenerateAsync(
            new { conditions = (IReadOnlyList<string>)["乡村振兴工作会议", "全体干部"], content = string.Empty, promptId = "300" },
            null, onDelta, CancellationToken.None));
        Assert.True(listChunks > 1);
        Assert.Contains("乡村振兴工作会议", listText);
        Assert.Contains("全体干部", listText);

        // As a map, each pair must come back as the key, a full-width colon, then the value.
        var (mapText, _) = await CollectAsync(onDelta => _service.StreamGenerateAsync(
            new { conditions = new Dictionary<string, string> { ["parameter1"] = "安全生产", ["parameter2"] = "年终总结" }, promptId = "301" },
            null, onDelta, CancellationToken.None));
        Assert.Contains("parameter1：安全生产", mapText);
        Assert.Contains("parameter2：年终总结", mapText);
    }

    [Fact]
    public async Task OfficialDocumentStreamsFromTheTypedContent()
    {
        // The typed content must start the output as a markdown heading.
        var (text, chunks) = await CollectAsync(onDelta => _service.StreamGenerateAsync("关于开展节能宣传周活动的通知", null, null, onDelta, CancellationToken.None));

        Assert.True(chunks > 1);
        Assert.StartsWith("# 关于开展节能宣传周活动的通知", text);
    }

    [Fact]
    public async Task SummaryIsTrimmedAndOutlineLosesItsNumbering()
    {
        // The summary is then fed into the outline's inputs, so the outline check depends on this
        // call.
        var summary = await _service.GenerateSummaryAsync("223", ["数字政府建设", "通知", "政务服务"], CancellationToken.None);
        Assert.StartsWith("本文围绕“数字政府建设”", summary);
        Assert.EndsWith("。", summary);

        var outline = await _service.GenerateOutlineAsync("222", string.Empty, ["数字政府建设", summary], false, 3, CancellationToken.None);
        // Five items are expected for these inputs; a leading digit on any item would mean the
        // numbering was not stripped.
        Assert.Equal(5, outline.Count);
        Assert.Equal("背景与意义：" + summary, outline[0]);
        Assert.All(outline, item => Assert.False(char.IsDigit(item[0])));
    }

    [Fact]
    public async Task PolishRewriteAndProofreadStreamFromTheirInput()
    {
        // The input uses an ASCII comma and exclamation marks, which proofreading must turn into
        // full-width ones, as the last two assertions check.
        const string input = "会议讨论了预算,决定增加投入。各部门要抓紧落实。大家务必按时完成!!";

        var (polished, chunks) = await CollectAsync(onDelta => _service.StreamPolishAsync(input, 2, onDelta, CancellationToken.None));
        Assert.True(chunks > 1);
        Assert.Contains("同时，各部门要抓紧落实。", polished);

        var (rewritten, _) = await CollectAsync(onDelta => _service.StreamRewriteAsync(input, 1, onDelta, CancellationToken.None));
        // Rewrite with 1 must start with the input's last sentence.
        Assert.StartsWith("大家务必按时完成", rewritten);

        var (proofread, _) = await CollectAsync(onDelta => _service.StreamProofreadAsync(input, onDelta, CancellationToken.None));
        Assert.Contains("会议讨论了预算，决定增加投入。", proofread);
        Assert.Contains("按时完成！", proofread);
    }

    [Fact]
    public async Task ImitationWritesTheThemeInTheSourceShape()
    {
        var (text, chunks) = await CollectAsync(onDelta => _service.StreamImitationAsync("秋天", "春天来了，万物复苏。燕子归来，柳枝发芽。", onDelta, CancellationToken.None));

        Assert.True(chunks > 1);
        // Exact match: the theme replaces the first clause of each source sentence, and the rest
        // of the sentence is kept.
        Assert.Equal("秋天，万物复苏。秋天，柳枝发芽。", text);
    }

    [Fact]
    public async Task UsagePastTheDailyCountThrowsTheServerMessage()
    {
        // Proofreads use up the daily count, and the polish call after them is refused, so one
        // limit covers all writing operations for the user.
        for (var i = 0; i < StubState.DailyFreeUses; i++)
        {
            await _service.StreamProofreadAsync("校对文本。", _ => { }, CancellationToken.None);
        }

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => _service.StreamPolishAsync("润色文本。", 1, _ => { }, CancellationToken.None));
        // Unlike FormatConversionService, this service reports the limit as an
        // InvalidOperationException that carries the server's text.
        Assert.Equal(StubState.UsageLimitMessage, error.Message);
    }
}
