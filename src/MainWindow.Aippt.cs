using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using welvatia.Services;
using welvatia.Utils;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;

namespace welvatia;

public partial class MainWindow
{
    private const int AipptThemeMaxLength = 100;

    private CancellationTokenSource? _aipptCancellationTokenSource;
    private AipptTemplateItem? _selectedAipptTemplate;
    private bool _isAipptGenerating;
    private bool _aipptTemplatesLoaded;

    private bool _isAipptWebViewGenerating;

    private void ShowAipptCreateView() => ShowAipptView(AipptCreateView);

    private void ShowAipptOutlineView() => ShowAipptView(AipptOutlineView);

    private void ShowAipptResultView() => ShowAipptView(AipptResultView);

    private void ShowAipptView(FrameworkElement view)
    {
        AipptCreateView.Visibility = view == AipptCreateView ? Visibility.Visible : Visibility.Collapsed;
        AipptOutlineView.Visibility = view == AipptOutlineView ? Visibility.Visible : Visibility.Collapsed;
        AipptResultView.Visibility = view == AipptResultView ? Visibility.Visible : Visibility.Collapsed;
        if (view != AipptResultView)
        {
            _isAipptWebViewGenerating = false;
        }

        UpdateMainContentScrollingMode();
        UpdateInternalScrollingPageHeight();
    }

    private void InitializeAipptTemplateCategories()
    {
        _aipptTemplateCategories.Clear();
        _aipptTemplateCategories.AddRange(new[]
        {
            new AipptTemplateCategoryItem { Code = string.Empty, Name = "全部", IsSelected = true },
            new AipptTemplateCategoryItem { Code = "business", Name = "商务" },
            new AipptTemplateCategoryItem { Code = "education", Name = "教育培训" },
            new AipptTemplateCategoryItem { Code = "report", Name = "工作汇报" },
            new AipptTemplateCategoryItem { Code = "creative", Name = "创意简约" }
        });
        _selectedAipptTemplateCategoryCode = _aipptTemplateCategories[0].Code;
    }

    private void RenderAipptTemplateCategories()
    {
        // Fresh copies, as the sample categories do, so the tabs redraw their selection.
        AipptTemplateCategoryItemsControl.ItemsSource = null;
        AipptTemplateCategoryItemsControl.ItemsSource = _aipptTemplateCategories
            .Select(item => new AipptTemplateCategoryItem
            {
                Code = item.Code,
                Name = item.Name,
                IsSelected = item.Code == _selectedAipptTemplateCategoryCode
            })
            .ToList();
    }

    private void AipptTemplateCategory_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: AipptTemplateCategoryItem category })
        {
            return;
        }

        _selectedAipptTemplateCategoryCode = category.Code;
        foreach (var item in _aipptTemplateCategories)
        {
            item.IsSelected = item.Code == category.Code;
        }

        RenderAipptTemplateCategories();
        // LoadAipptTemplatesAsync catches its own exceptions.
        _ = LoadAipptTemplatesAsync(forceFullList: true);
    }

    private async Task<bool> EnsureAipptResultWebViewAsync()
    {
        if (AipptResultWebView.CoreWebView2 is not null)
        {
            return true;
        }

        try
        {
            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "welvatia",
                "WebView2");
            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await AipptResultWebView.EnsureCoreWebView2Async(environment);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            WebView2RuntimeHelper.PromptDownload();
            return false;
        }

        AipptResultWebView.CoreWebView2.NavigationCompleted += (_, args) =>
        {
            if (!args.IsSuccess)
            {
                _isAipptWebViewGenerating = false;
            }
        };
        AipptResultWebView.CoreWebView2.WebMessageReceived += (_, args) =>
        {
            try
            {
                using var message = JsonDocument.Parse(args.WebMessageAsJson);
                if (message.RootElement.ValueKind == JsonValueKind.Object &&
                    message.RootElement.TryGetProperty("event", out var name) &&
                    name.ValueKind == JsonValueKind.String &&
                    name.GetString() == "done")
                {
                    _isAipptWebViewGenerating = false;
                }
            }
            catch (JsonException)
            {
                // Other page messages are not for the app.
            }
        };
        return true;
    }

    private static string FormatAipptSensitiveWordMessage(Exception ex) => FormatWritingErrorMessage(ex);

    private static void LogAipptWebUrl(string url)
    {
        try
        {
            var masked = Regex.Replace(url, "([?&](?:sid|uid)=)[^&#]*", "$1***", RegexOptions.IgnoreCase);
            var logPath = Path.Combine(Path.GetDirectoryName(App.CrashLogPath)!, "aippt-web.log");
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
            File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {masked}{Environment.NewLine}");
        }
        catch (Exception)
        {
            // The log is only a diagnostic aid.
        }
    }

    private static string GetComboBoxTag(ComboBox comboBox, string fallback)
    {
        var tag = (comboBox.SelectedItem as ComboBoxItem)?.Tag as string;
        return string.IsNullOrWhiteSpace(tag) ? fallback : tag;
    }
}
