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
    public async Task BlankTextIsRefusedBeforeAnyRequest()
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new KeywordExtractionService().ExtractKeywordsAsync("   "));
        Assert.Equal("请输入文案。", error.Message);
    }
}
