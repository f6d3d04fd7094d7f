using DocumentFormat.OpenXml.Packaging;
using welvatia.Services;
using welvatia.Utils;
using Xunit;

namespace welvatia.Tests;

public class SavedWorksTests
{
    /// <summary>
    /// Saves a session holding only a user id. Saved works are listed per user, as
    /// AnotherUsersWorksAreNotListed shows.
    /// </summary>
    private static void SignIn(long userId) => new UserSession { UserId = userId }.Save();

    [Fact]
    public void SaveListUpdateSnapshotAndDelete()
    {
        SignIn(7001);
        var repository = new SavedWorkRepository();
        Assert.True(repository.Save("AI公文写作", "通知", "关于放假的通知", "<xaml/>", "放假"));
        // This keeps the two saves from sharing a timestamp. The list below is expected newest
        // first.
        Thread.Sleep(5);
        Assert.True(repository.Save("文风仿写", "春天", "春天来了", null, null));

        var all = repository.GetAll();
        Assert.Equal(["春天来了", "关于放假的通知"], all.Select(w => w.Content));
        Assert.Equal("放假", all[1].InputText);

        // Saving the same scene and content again is refused. The duplicate check is per scene, as
        // the two Exists calls show.
        Assert.False(repository.Save("AI公文写作", "通知", "关于放假的通知", null, null));
        Assert.True(repository.Exists("AI公文写作", "关于放假的通知"));
        Assert.False(repository.Exists("文风仿写", "关于放假的通知"));

        var id = repository.TryGetIdByContent("AI公文写作", "关于放假的通知")!;
        Assert.True(repository.Update(id, "关于国庆放假的通知", "<xaml2/>"));
        Assert.Equal(("关于国庆放假的通知", "<xaml2/>"), repository.GetSnapshotById(id));
        // After the update this work is listed first, and its title is unchanged.
        Assert.Equal("通知", repository.GetAll()[0].Title);

        Assert.True(repository.Delete(id));
        Assert.Equal((null, null), repository.GetSnapshotById(id));
        // A second delete of the same id reports false.
        Assert.False(repository.Delete(id));
    }

    [Fact]
    public void UpdateThatWouldRepeatAnotherWorkIsRefused()
    {
        SignIn(7002);
        var repository = new SavedWorkRepository();
        repository.Save("AI润色", "甲", "甲文", null, null);
        repository.Save("AI润色", "乙", "乙文", null, null);

        Assert.False(repository.Update(repository.TryGetIdByContent("AI润色", "乙文")!, "甲文", null));
        Assert.False(repository.Update("missing", "丙文", null));
    }

    [Fact]
    public void AnotherUsersWorksAreNotListed()
    {
        SignIn(7003);
        var repository = new SavedWorkRepository();
        repository.Save("AI改写", "私有", "只属于7003", null, null);
        var id = repository.TryGetIdByContent("AI改写", "只属于7003")!;

        // Only the session's user changes. The earlier user's work is hidden and cannot be
        // deleted, and the same content can be saved again.
        SignIn(7004);
        Assert.Empty(repository.GetAll());
        Assert.Null(repository.TryGetIdByContent("AI改写", "只属于7003"));
        Assert.False(repository.Delete(id));
        Assert.True(repository.Save("AI改写", "私有", "只属于7003", null, null));
    }

    [Fact]
    public void PlainTextExportWritesOneParagraphPerLinePlusTheNotice()
    {
        // The slash and colon in the name become underscores, and an underscore follows the name.
        var path = Path.Combine(StubFixture.DataDirectory, DocxExportHelper.BuildFileName("a/b:c", "", ".docx"));
        Assert.StartsWith("a_b_c_", Path.GetFileName(path));

        // The CRLF splits the text into two paragraphs, and the notice becomes a third.
        DocxExportHelper.ExportPlainText(path, "第一行\r\n第二行", "（AI生成）");

        using var document = WordprocessingDocument.Open(path, false);
        Assert.Equal(["第一行", "第二行", "（AI生成）"],
            document.MainDocumentPart!.Document!.Body!.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => p.InnerText));
    }
}
