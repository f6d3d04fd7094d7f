/*
 * Tests that UserSession round-trips through session.json in the redirected application-data
 * folder, and that a corrupt file loads as signed out. Clear must sign the user out but keep the
 * device's MachineId.
 */
using welvatia.Services;
using Xunit;

namespace welvatia.Tests;

public class UserSessionTests
{
    /// <summary>
    /// Resolves under the temp folder that StubFixture set through XDG_CONFIG_HOME.
    /// </summary>
    private static string SessionPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "welvatia", "session.json");

    [Fact]
    public void SavedSessionLoadsBackAndClearKeepsOnlyTheMachineId()
    {
        // IsGuest is saved as false, yet the assertion below expects true, so loaded guest status
        // must follow the non-zero GuestId and not the stored flag.
        new UserSession { UserId = 42, Sid = "s", UserName = "张三", MachineId = "device-1", GuestId = 42, IsGuest = false }.Save();

        var loaded = UserSession.Load();
        Assert.Equal(("张三", "device-1"), (loaded.UserName, loaded.MachineId));
        Assert.True(loaded.IsGuest);
        Assert.False(loaded.IsAccountLoggedIn);

        // Clear must keep MachineId, so the device still maps to the same guest after sign-out,
        // and it must set LoggedOut.
        loaded.Clear();
        var cleared = UserSession.Load();
        Assert.False(cleared.IsLoggedIn);
        Assert.True(cleared.LoggedOut);
        Assert.Equal("device-1", cleared.MachineId);
    }

    [Fact]
    public void CorruptSessionFileLoadsSignedOut()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SessionPath)!);
        // Malformed JSON must load as a signed-out session rather than throw.
        File.WriteAllText(SessionPath, "{ not json");

        Assert.False(UserSession.Load().IsLoggedIn);
    }
}
