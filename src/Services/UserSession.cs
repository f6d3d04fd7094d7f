/*
 * Stores the user's session as JSON in a per-user application-data folder. Load reads it back, or
 * returns a fresh empty session when the file is missing, unreadable or invalid. Save serializes
 * the whole object. Clear wipes identity and cached keyword-token data, marks the session logged
 * out and saves at once.
 */
using System;
using System.IO;
using System.Text.Json;

namespace welvatia.Services;

public sealed class UserSession
{
    private static readonly string SessionDirectory =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "welvatia");

    private static readonly string SessionPath =
        Path.Combine(SessionDirectory, "session.json");

    public long UserId { get; set; }
    public string Sid { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string Telephone { get; set; } = string.Empty;
    public string UserImage { get; set; } = string.Empty;
    public string VipStatus { get; set; } = string.Empty;
    public string VipEndTime { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public string ShowCoupon { get; set; } = string.Empty;
    public bool IsGuest { get; set; }
    public long GuestId { get; set; }
    public string CachedKeywordToken { get; set; } = string.Empty;
    public DateTime CachedKeywordTokenTimeUtc { get; set; }
    public bool LoggedOut { get; set; }

    /// <summary>
    /// Any positive UserId counts as logged in, so a guest with an id also qualifies;
    /// IsAccountLoggedIn excludes guests.
    /// </summary>
    public bool IsLoggedIn => UserId > 0;
    public bool IsAccountLoggedIn => IsLoggedIn && !IsGuest;

    public static UserSession Load()
    {
        try
        {
            if (!File.Exists(SessionPath))
            {
                return new UserSession();
            }

            var session = JsonSerializer.Deserialize<UserSession>(File.ReadAllText(SessionPath))
                ?? new UserSession();
            // IsGuest is recomputed from GuestId rather than taken from the file, so a stored
            // GuestId of 0 always loads as a non-guest.
            session.IsGuest = session.GuestId > 0;
            return session;
        }
        catch
        {
            return new UserSession();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(SessionDirectory);
        File.WriteAllText(SessionPath, JsonSerializer.Serialize(this));
    }

    public void Clear()
    {
        UserId = 0;
        Sid = string.Empty;
        UserName = string.Empty;
        Telephone = string.Empty;
        UserImage = string.Empty;
        VipStatus = string.Empty;
        VipEndTime = string.Empty;
        // MachineId is not reset here, so it survives the clear and is written back by Save.
        ShowCoupon = string.Empty;
        IsGuest = false;
        GuestId = 0;
        CachedKeywordToken = string.Empty;
        CachedKeywordTokenTimeUtc = default;
        LoggedOut = true;
        Save();
    }
}
