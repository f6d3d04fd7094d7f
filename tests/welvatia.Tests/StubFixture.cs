/*
 * Runs once when the test assembly loads, before xUnit starts any test, because of
 * ModuleInitializer. It sends application data to a new temp folder through environment variables.
 * It then starts StubServer and waits until it is listening, and publishes the bound address both
 * as BaseUrl and as the two API base-URL variables. Parallel test runs are switched off for the
 * assembly, since all tests share this server, these variables and ApiContext.
 */
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace welvatia.Tests;

// Before any test: the stand-in on a free loopback port, and a temporary application-data folder.
internal static class StubFixture
{
    public static string BaseUrl { get; private set; } = string.Empty;

    public static string DataDirectory { get; private set; } = string.Empty;

    public static HttpClient Http { get; } = new();

    [ModuleInitializer]
    internal static void Start()
    {
        // The GUID suffix keeps the folders of separate runs apart.
        DataDirectory = Path.Combine(Path.GetTempPath(), "welvatia-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataDirectory);
        // SpecialFolder.ApplicationData follows XDG_CONFIG_HOME on Unix, which is how
        // UserSessionTests finds session.json under this folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", DataDirectory);
        Environment.SetEnvironmentVariable("APPDATA", DataDirectory);

        // Port 0 lets the OS pick a free port; the real address is read back once the server has
        // started.
        var app = welvatia.Stub.StubServer.Create(["--urls", "http://127.0.0.1:0"]);
        // Blocks until the server listens, because a module initializer cannot be awaited.
        app.StartAsync().GetAwaiter().GetResult();
        // The reported address has no trailing slash, so one is added; tests append paths such as
        // __test/vip straight after it.
        BaseUrl = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/";
        Environment.SetEnvironmentVariable("WELVATIA_API_BASE_URL", BaseUrl);
        Environment.SetEnvironmentVariable("WELVATIA_KEYWORD_API_BASE_URL", BaseUrl);
    }
}
