using System.Net.Http;
using System.Windows.Media.Imaging;
using welvatia.Services;

namespace welvatia;

public partial class MainWindow
{
    private bool _hasCheckedForAppUpdate;
    private bool _isCheckingForAppUpdate;

    private static readonly string ContactServiceQrUrl = ApiClient.ResolveUrl("api/app/contact-qr.png").ToString();
    private static readonly HttpClient ContactServiceQrHttpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
    private BitmapImage? _cachedContactServiceQrImage;
}
