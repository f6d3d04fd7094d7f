namespace welvatia.Services;

public static class ApiContext
{
    public const string AppId = "YOUR_APP_ID";

    private static readonly object DfLock = new();
    private static long _userId;
    private static string _sid = string.Empty;
    private static string _df = string.Empty;

    public static string AppDisplayName => "welvatia";

    public static string BaseUrl { get; } = NormalizeBaseUrl(
        Environment.GetEnvironmentVariable("WELVATIA_API_BASE_URL") ?? "http://localhost:5080/");

    public static string ChannelKey { get; internal set; } = "official";

    public static long UserId => Interlocked.Read(ref _userId);

    public static string Sid => Volatile.Read(ref _sid);

    public static string Version { get; } = ReadVersion();

    public static string Df
    {
        get
        {
            lock (DfLock)
            {
                if (_df.Length > 0)
                {
                    return _df;
                }

                var session = UserSession.Load();
                if (string.IsNullOrWhiteSpace(session.MachineId))
                {
                    session.MachineId = Guid.NewGuid().ToString("N");
                    try
                    {
                        session.Save();
                    }
                    catch
                    {
                        // An unsaved id still serves this run.
                    }
                }

                _df = session.MachineId;
                return _df;
            }
        }
    }

    public static void SetUserId(long userId) => Interlocked.Exchange(ref _userId, userId);

    public static void SetSid(string sid) => Volatile.Write(ref _sid, sid ?? string.Empty);

    private static string NormalizeBaseUrl(string url) => url.EndsWith('/') ? url : url + "/";

    private static string ReadVersion()
    {
        var assembly = System.Reflection.Assembly.GetEntryAssembly() ?? typeof(ApiContext).Assembly;
        var version = assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion;
        // The SDK appends "+commit" to the informational version.
        return version?.Split('+')[0] ?? assembly.GetName().Version?.ToString(3) ?? "1.0.1";
    }
}
