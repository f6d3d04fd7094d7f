using System.IO.Compression;
using DocumentFormat.OpenXml.Packaging;
using welvatia.Models;
using welvatia.Services;
using Xunit;

namespace welvatia.Tests;

public class ContentTests
{
    [Fact]
    public async Task ArticlesOfOneCategoryComeBackWithItsNameAndReadableBodies()
    {
        var articles = await new SampleArticleService().GetArticlesAsync(15, "请示", 1);

        Assert.Equal(["15-1", "15-2"], articles.Select(article => article.Id));
        Assert.All(articles, article =>
        {
            Assert.Equal("请示", article.CategoryName);
            Assert.Equal(article.Text, SampleArticleService.StripHtml(article.Html));
        });
    }

    [Fact]
    public async Task TemplatesAreListedAndOneDownloadsAsAWordDocument()
    {
        var service = new DocumentTemplateService();
        var notice = Assert.Single(await service.GetTemplatesAsync(), template => template.Title == "通知");
        Assert.Equal("法定公文模版", notice.CategoryName);
        Assert.True(notice.PreviewImages.Count > 1);

        // The bundled catalog links a template by its title alone.
        var path = Path.Combine(StubFixture.DataDirectory, "通知.docx");
        await service.DownloadTemplateAsync(new DocumentTemplateItem { Title = "通知", DownloadUrl = DocumentTemplateService.BuildDownloadUrl("通知") }, path);

        using var document = WordprocessingDocument.Open(path, false);
        Assert.StartsWith(notice.Sample, document.MainDocumentPart!.Document!.Body!.InnerText);
    }

    [Fact]
    public async Task MaterialCategoriesComeWithTheirItemsAndAPackageHoldsTheListedFiles()
    {
        var service = new MaterialResourceService();
        var categories = await service.GetCategoriesAsync();
        Assert.Contains(categories, category => category.Name == "公文规范类");
        var material = categories.SelectMany(category => category.Items).Single(item => item.Title == "公文模板范例");

        var path = Path.Combine(StubFixture.DataDirectory, "公文模板范例.zip");
        await service.DownloadMaterialAsync(material, path);

        using var zip = ZipFile.OpenRead(path);
        Assert.Equal(material.PreviewFiles, zip.Entries.Select(entry => entry.FullName));
    }

    [Fact]
    public async Task DownloadsTheServerCannotServeFailWithoutWritingAFile()
    {
        // A bundled template the server does not know, and a bundled material with no link.
        var templatePath = Path.Combine(StubFixture.DataDirectory, "命令.docx");
        var templateError = await Assert.ThrowsAsync<InvalidOperationException>(() => new DocumentTemplateService()
            .DownloadTemplateAsync(new DocumentTemplateItem { Title = "命令", DownloadUrl = DocumentTemplateService.BuildDownloadUrl("命令") }, templatePath));
        Assert.Contains("404", templateError.Message);

        var materialPath = Path.Combine(StubFixture.DataDirectory, "公文写作报告.zip");
        var materialError = await Assert.ThrowsAsync<InvalidOperationException>(() => new MaterialResourceService()
            .DownloadMaterialAsync(new MaterialResourceItem { Title = "公文写作报告", CategoryName = "公文规范类" }, materialPath));
        Assert.Equal("该素材暂未开放下载，请稍后再试。", materialError.Message);

        Assert.False(File.Exists(templatePath));
        Assert.False(File.Exists(materialPath));
    }
}
