using System.Net.Http;
using System.Windows.Media.Imaging;
using welvatia.Services;

namespace welvatia;

public partial class MainWindow
{
    /// <summary>
    /// The startup update check runs once; a check is never started while another is running.
    /// </summary>
    private bool _hasCheckedForAppUpdate;
    private bool _isCheckingForAppUpdate;

    /// <summary>
    /// The customer-service QR (PNG) is served by the backend; it is downloaded once and cached.
    /// </summary>
    private static readonly string ContactServiceQrUrl = ApiClient.ResolveUrl("api/app/contact-qr.png").ToString();
    private static readonly HttpClient ContactServiceQrHttpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
    private BitmapImage? _cachedContactServiceQrImage;
}
