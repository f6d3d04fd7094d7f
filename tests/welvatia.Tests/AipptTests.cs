using welvatia.Services;
using welvatia.Stub;
using Xunit;

namespace welvatia.Tests;

public class AipptTests
{
    private readonly AipptStreamService _service = new();

    [Fact]
    public async Task OutlineIsStreamedFromTheThemeAndTheEditIsKept()
    {
        var chunks = await AsFreshUser(() => StreamAsync("智慧校园"));

        Assert.True(chunks[0].IsOutlineId);
        var outlineId = chunks[0].Text;
        var rows = chunks.Skip(1).ToList();
        Assert.DoesNotContain(rows, row => row.IsOutlineId);
        Assert.Equal(new[] { 1, 2, 3 }, rows.Select(row => row.Level).Distinct().Order());
        Assert.All(rows, row => Assert.Contains("智慧校园", row.Text));

        rows[1].Text = "改过的章节";
        var markdown = string.Join("\n", rows.Select(row => new string('#', row.Level) + " " + row.Text));
        await _service.EditOutlineAsync(outlineId, markdown, CancellationToken.None);

        var business = await _service.GetTemplatesAsync(1, 100, "business");
        Assert.NotEmpty(business);
        Assert.All(business, t => Assert.StartsWith("商务", t.FileName));

        var html = await StubFixture.Http.GetStringAsync(
            _service.BuildPptTaskWebUrl(outlineId, business[0].Id, "智慧校园", "张三", "0"));
        Assert.Contains("改过的章节", html);
    }

    [Fact]
    public async Task OutlinePastTheDailyLimitThrowsAipptApiExceptionWithTheUsageLimitCode()
    {
        var error = await AsFreshUser(async () =>
        {
            for (var i = 0; i < StubState.DailyFreeUses; i++)
            {
                await StreamAsync("年度总结");
            }

            return await Assert.ThrowsAsync<AipptApiException>(() => StreamAsync("年度总结"));
        });

        Assert.Equal(StubState.UsageLimitCode, error.BusinessCode);
        Assert.Equal(StubState.UsageLimitMessage, error.Message);
    }

    private async Task<List<PptOutlineChunk>> StreamAsync(string theme)
    {
        var chunks = new List<PptOutlineChunk>();
        await _service.StreamOutlineAsync(theme, "zh_hans", "standard", chunks.Add, CancellationToken.None);
        return chunks;
    }

    // A new user, so no other test's uses count.
    private static async Task<T> AsFreshUser<T>(Func<Task<T>> action)
    {
        var previous = ApiContext.UserId;
        ApiContext.SetUserId(Random.Shared.NextInt64(1_000_000_000, 9_000_000_000));
        try
        {
            return await action();
        }
        finally
        {
            ApiContext.SetUserId(previous);
        }
    }
}
