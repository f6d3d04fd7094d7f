/*
 * Fetches a server map of named boolean flags and keeps the last one received in a private static
 * property.
 */
namespace welvatia.Services;

public static class GrayControlService
{
    private sealed record GrayFlags(Dictionary<string, bool>? Flags);

    private static IReadOnlyDictionary<string, bool> Flags { get; set; } = new Dictionary<string, bool>();

    /// <summary>
    /// Never throws: the caller discards the task, so every error is swallowed.
    /// </summary>
    public static async Task RefreshAsync()
    {
        try
        {
            // The request is cancelled after ten seconds, which lands in the silent catch.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var data = await ApiClient.PostAsync<GrayFlags>("api/app/gray", null, timeout.Token);
            // A null response or missing map keeps the previous flags, so they stay empty until a
            // refresh succeeds.
            if (data?.Flags != null)
            {
                Flags = data.Flags;
            }
        }
        catch
        {
        }
    }
}
