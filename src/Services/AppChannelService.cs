using System.IO;

namespace welvatia.Services;

public static class AppChannelService
{
    public static void Initialize()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "channel.txt");
            if (!File.Exists(path))
            {
                return;
            }

            var channel = File.ReadLines(path).FirstOrDefault()?.Trim();
            if (!string.IsNullOrEmpty(channel))
            {
                ApiContext.ChannelKey = channel;
            }
        }
        catch
        {
            // Runs before the crash handlers exist, so a failure keeps the default channel.
        }
    }
}
