using System.IO;
using System.Windows.Media.Imaging;
using QRCoder;

namespace welvatia.Utils;

public static class QrCodeImageFactory
{
    public static BitmapSource Create(string content) =>
        FromPng(PngByteQRCodeHelper.GetQRCode(content, QRCodeGenerator.ECCLevel.M, 10));

    public static BitmapSource FromDataUrl(string dataUrl)
    {
        var comma = dataUrl.IndexOf(',');
        // Only base64 data URLs are accepted. The media type before ";base64" is not checked.
        if (comma < 0 || !dataUrl[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException("二维码图片数据无效。");
        }

        return FromPng(Convert.FromBase64String(dataUrl[(comma + 1)..]));
    }

    private static BitmapSource FromPng(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole stream inside EndInit, so disposing the MemoryStream on return
        // is fine.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // Frozen, so the image can be used from any thread.
        image.Freeze();
        return image;
    }
}
