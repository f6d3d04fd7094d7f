using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace welvatia.Tests;

/// <summary>
/// Starts the stand-in server in-process on a free loopback port before any test runs, points
/// WELVATIA_API_BASE_URL at it, and moves the user's application-data folder to a temporary one.
/// </summary>
internal static class StubFixture
{
    public static string BaseUrl { get; private set; } = string.Empty;

    public static string DataDirectory { get; private set; } = string.Empty;

    public static HttpClient Http { get; } = new();

    [ModuleInitializer]
    internal static void Start()
    {
        DataDirectory = Path.Combine(Path.GetTempPath(), "welvatia-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataDirectory);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", DataDirectory);
        Environment.SetEnvironmentVariable("APPDATA", DataDirectory);

        var app = welvatia.Stub.StubServer.Create(["--urls", "http://127.0.0.1:0"]);
        app.StartAsync().GetAwaiter().GetResult();
        BaseUrl = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/";
        Environment.SetEnvironmentVariable("WELVATIA_API_BASE_URL", BaseUrl);
        Environment.SetEnvironmentVariable("WELVATIA_KEYWORD_API_BASE_URL", BaseUrl);
    }
}
