/*
 * Offers to fetch the WebView2 runtime installer when the runtime is missing. PromptDownload asks
 * with an OK/Cancel box and, on OK, starts DownloadWebViewRuntimeAsync without awaiting it. That
 * method asks for a save path, downloads the whole file into memory, writes it out, and reports
 * success or failure in a message box.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace welvatia.Utils;

public static class WebView2RuntimeHelper
{
    public const string WebViewRuntimeUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
    public const string MissingRuntimeMessage = "WebView缺少运行时环境，去下载MicrosoftEdgeWebview2Setup.exe安装文件";

    public static void PromptDownload()
    {
        if (MessageBox.Show(MissingRuntimeMessage, "提示", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
        {
            // The task is discarded, so PromptDownload returns at once, and download or write
            // errors surface only as the method's own message boxes.
            _ = DownloadWebViewRuntimeAsync(WebViewRuntimeUrl);
        }
    }

    public static async Task DownloadWebViewRuntimeAsync(string url)
    {
        var dialog = new SaveFileDialog
        {
            Title = "MicrosoftEdgeWebview2Setup.exe下载",
            OverwritePrompt = true,
            AddExtension = true,
            DefaultExt = "exe",
            Filter = "文件|*.exe",
            FileName = "MicrosoftEdgeWebview2Setup.exe"
        };

        // Cancelling the save dialog ends the method before any network request is made.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var path = dialog.FileName;
        try
        {
            using var httpClient = new HttpClient();
            // The whole response is buffered before anything is written, so a failed download
            // writes no file.
            var bytes = await httpClient.GetByteArrayAsync(url);
            await System.IO.File.WriteAllBytesAsync(path, bytes);
            MessageBox.Show("下载完成!", "提示");
        }
        catch (Exception)
        {
            // Any exception from downloading or writing ends up here. It shows a generic retry
            // message without the exception's details.
            MessageBox.Show("下载失败，请重试!", "提示");
        }
    }
}
