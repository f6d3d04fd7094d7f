using welvatia.Services;
using Xunit;

namespace welvatia.Tests;

public class KeywordExtractionServiceTests
{
    [Fact]
    public async Task ExtractsKeywordsOfThePostedText()
    {
        var words = await new KeywordExtractionService().ExtractKeywordsAsync("人工智能正在改变写作。人工智能帮助作者整理提纲，写作效率因此提高。");

        Assert.Contains("人工智能", words);
        Assert.Equal(words.Count, words.Distinct(StringComparer.OrdinalIgnoreCase).Count());
    }

    [Fact]
    public async Task TokenIsFetchedOnceThenReusedFromTheSession()
    {
        new UserSession().Save();
        await new KeywordExtractionService().ExtractKeywordsAsync("春天的校园里开满了鲜花。");
        var token = UserSession.Load().CachedKeywordToken;
        Assert.NotEmpty(token);

        await new KeywordExtractionService().ExtractKeywordsAsync("秋天的校园里落满了树叶。");
        Assert.Equal(token, UserSession.Load().CachedKeywordToken);
    }

    [Fact]
    public async Task ErrorMessageInTheReplyIsThrownWithItsText()
    {
        new UserSession { CachedKeywordToken = "expired", CachedKeywordTokenTimeUtc = DateTime.UtcNow }.Save();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new KeywordExtractionService().ExtractKeywordsAsync("任意文本"));
        Assert.Equal("访问令牌无效或已过期", error.Message);
        new UserSession().Save();
    }

    [Fact]
    public async Task BlankTextIsRefusedBeforeAnyRequest()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new KeywordExtractionService().ExtractKeywordsAsync("   "));
        Assert.Equal("请输入文案。", error.Message);
    }
}
