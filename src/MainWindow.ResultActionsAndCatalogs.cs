/*
 * Handles the actions taken on generated results, the account menu, and the writing and sample
 * catalogs of the main window. Result handlers (copy, export, PDF print via WebView2, material
 * download) check their gates in the same order: the generation block first, then membership, then
 * empty text. Account handlers share _userSession and, after login, binding or logout, call
 * session sync, UI apply and saved-work refresh in a fixed order. The catalog methods fill shared
 * lists (_writingCategories, _writingTemplates, _sampleCategories, _sampleArticles) from embedded
 * or resource JSON, falling back to hard-coded entries when parsing yields nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using welvatia.Models;
using welvatia.Services;
using welvatia.Utils;

namespace welvatia;

[SupportedOSPlatform("windows10.0.17763.0")]
public partial class MainWindow : Window
{
    /// <summary>
    /// The placeholder shows for null, empty or whitespace-only text and collapses once any visible
    /// character is present.
    /// </summary>
    private void UpdateCopyExtractResultEmptyState()
    {
        CopyExtractResultEmptyState.Visibility = string.IsNullOrWhiteSpace(CopyExtractResultTextBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Strips every bracketed run of one or more non-']' characters and trims the ends, so "[00:01]
    /// hi [00:02] there" becomes "hi  there" with the inner double space kept. Empty brackets "[]"
    /// do not match and stay. Null input yields an empty string.
    /// </summary>
    private static string RemoveTranscriptionTimestamps(string text)
    {
        return Regex.Replace(text ?? string.Empty, "\\[[^\\]]+\\]", string.Empty).Trim();
    }

    /// <summary>
    /// The title and result are filled before navigation. The return key stored here is what
    /// BackFromToolResult_OnClick later uses both to pick the page to go back to and to decide
    /// which workspace to reset.
    /// </summary>
    private void ShowToolResultPage(string title, string resultText, string returnPageKey)
    {
        ToolResultTitleText.Text = title;
        _toolResultReturnPageKey = returnPageKey;
        SetToolResult(resultText);
        SetActivePrimaryNav("ToolResult", "Tools");
    }

    /// <summary>
    /// Keeps only the last path segment, so "C:\a\b.mp3" gives "b.mp3". Null or whitespace gives an
    /// empty string instead of reaching Path.GetFileName.
    /// </summary>
    private static string GetSafeFileName(string? path)
    {
        return string.IsNullOrWhiteSpace(path) ? string.Empty : System.IO.Path.GetFileName(path);
    }

    private static string ExtractFirstHttpUrl(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var match = Regex.Match(text, @"https?://\S+", RegexOptions.IgnoreCase);
        return match.Success ? match.Value : string.Empty;
    }

    private void BackFromToolResult_OnClick(object sender, RoutedEventArgs e)
    {
        // Leaving is refused while a result is still being generated, so the result page cannot be
        // abandoned mid-stream.
        if (BlockResultActionWhileGenerating())
        {
            return;
        }

        // Only the KeywordExtract and CopyExtract pages get their input workspace reset on return.
        // Any other key navigates back with that page's state untouched.
        if (_toolResultReturnPageKey == "KeywordExtract")
        {
            ResetKeywordExtractWorkspace();
        }
        else if (_toolResultReturnPageKey == "CopyExtract")
        {
            ResetCopyExtractWorkspace();
        }

        SetActivePrimaryNav(_toolResultReturnPageKey, "Tools");
    }

    private async void CopyToolResult_OnClick(object sender, RoutedEventArgs e)
    {
        // The gates run in a fixed order: the generation block, then the membership check, then
        // the empty-text check. A non-member is therefore stopped before being told there is
        // nothing to copy.
        if (BlockResultActionWhileGenerating())
        {
            return;
        }

        if (!EnsureVipForResultAction())
        {
            return;
        }

        var text = GetToolResult();
        if (string.IsNullOrWhiteSpace(text))
        {
            MessageBox.Show("暂无可复制的内容。", "复制");
            return;
        }

        await CopyTextToClipboardAsync(text, "复制");
    }

    private void ExportToolResult_OnClick(object sender, RoutedEventArgs e)
    {
        if (BlockResultActionWhileGenerating())
        {
            return;
        }

        if (!EnsureVipForResultAction())
        {
            return;
        }

        var text = GetToolResult();
        if (string.IsNullOrWhiteSpace(text))
        {
            MessageBox.Show("暂无可导出的内容。", "导出");
            return;
        }

        // The default name carries the local time as fourteen digits (yyyyMMddHHmmss), so exports
        // made in different seconds do not collide by default.
        var dialog = new SaveFileDialog
        {
            FileName = $"提取结果_{DateTime.Now:yyyyMMddHHmmss}.docx",
            DefaultExt = ".docx",
            Filter = "Word 文档 (*.docx)|*.docx|所有文件 (*.*)|*.*",
            AddExtension = true,
            OverwritePrompt = true
        };

        // ShowDialog returns a nullable bool. Both cancel (false) and a closed dialog (null) end
        // the export here.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Any failure, such as a locked file or a denied path, is shown through FriendlyErrorText
        // as a message box rather than escaping the click handler.
        try
        {
            Utils.DocxExportHelper.ExportPlainText(dialog.FileName, text);
            MessageBox.Show("导出成功。", "导出");
        }
        catch (System.Exception ex)
        {
            MessageBox.Show($"导出失败：{Utils.FriendlyErrorText.From(ex)}", "导出");
        }
    }

    /// <summary>
    /// The PDF button is checked before the TXT button. When neither is checked, Word is returned,
    /// so Word is the default format.
    /// </summary>
    private VoiceToTextOutputFormat GetVoiceToTextOutputFormat()
    {
        if (VoiceOutputPdfRadioButton.IsChecked == true)
        {
            return VoiceToTextOutputFormat.Pdf;
        }

        if (VoiceOutputTxtRadioButton.IsChecked == true)
        {
            return VoiceToTextOutputFormat.Txt;
        }

        return VoiceToTextOutputFormat.Word;
    }

    private async void CopyVoiceToTextResult_OnClick(object sender, RoutedEventArgs e)
    {
        if (BlockResultActionWhileGenerating())
        {
            return;
        }

        if (!EnsureVipForResultAction())
        {
            return;
        }

        // Same gating and clipboard path as CopyToolResult_OnClick, but it reads the voice-to-text
        // result instead of the tool result.
        var text = GetVoiceToTextResult();
        if (string.IsNullOrWhiteSpace(text))
        {
            MessageBox.Show("暂无可复制的内容。", "复制");
            return;
        }

        await CopyTextToClipboardAsync(text, "复制");
    }

    private async void ExportVoiceToTextResult_OnClick(object sender, RoutedEventArgs e)
    {
        if (BlockResultActionWhileGenerating())
        {
            return;
        }

        if (!EnsureVipForResultAction())
        {
            return;
        }

        var text = GetVoiceToTextResult();
        if (string.IsNullOrWhiteSpace(text))
        {
            MessageBox.Show("暂无可导出的内容。", "导出");
            return;
        }

        // The extension and the filter both come from one read of the selected format, so the
        // suggested name, the default extension and the filter always agree. The default arm
        // covers Txt.
        var selectedFormat = GetVoiceToTextOutputFormat();
        var extension = selectedFormat switch
        {
            VoiceToTextOutputFormat.Word => ".docx",
            VoiceToTextOutputFormat.Pdf => ".pdf",
            _ => ".txt"
        };
        var filter = selectedFormat switch
        {
            VoiceToTextOutputFormat.Word => "Word 文档 (*.docx)|*.docx|所有文件 (*.*)|*.*",
            VoiceToTextOutputFormat.Pdf => "PDF 文件 (*.pdf)|*.pdf|所有文件 (*.*)|*.*",
            _ => "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*"
        };
        var dialog = new SaveFileDialog
        {
            FileName = $"录音转文字_{DateTime.Now:yyyyMMddHHmmss}{extension}",
            DefaultExt = extension,
            Filter = filter,
            AddExtension = true,
            OverwritePrompt = true
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Word and TXT are written synchronously, and PDF is awaited through the WebView.
            // Exceptions from all three end in the same catch below.
            switch (selectedFormat)
            {
                case VoiceToTextOutputFormat.Word:
                    Utils.DocxExportHelper.ExportPlainText(dialog.FileName, text);
                    break;
                case VoiceToTextOutputFormat.Pdf:
                    await ExportVoiceToTextPdfAsync(dialog.FileName, text);
                    break;
                default:
                    // Encoding.UTF8 makes File.WriteAllText write a UTF-8 byte order mark ahead of
                    // the text.
                    File.WriteAllText(dialog.FileName, text, Encoding.UTF8);
                    break;
            }

            MessageBox.Show("导出成功。", "导出");
        }
        catch (Exception ex)
        {
            MessageBox.Show($"导出失败：{FriendlyErrorText.From(ex)}", "导出");
        }
    }

    /// <summary>
    /// Prints PDF by loading generated HTML into a WebView2 control and calling PrintToPdfAsync.
    /// The core has to be ready and the navigation finished before printing, so each step is
    /// awaited in turn.
    /// </summary>
    private async Task ExportVoiceToTextPdfAsync(string filePath, string text)
    {
        var html = BuildVoiceToTextPdfHtml(text);
        await VoiceToTextPdfExportWebView.EnsureCoreWebView2Async();
        // RunContinuationsAsynchronously keeps the code after the await from running inline inside
        // the WebView's NavigationCompleted event dispatch.
        var navigationCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler detaches itself on its first call, so repeated exports do not pile up
        // subscriptions on the shared control. TrySetResult tolerates a second signal.
        void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            VoiceToTextPdfExportWebView.NavigationCompleted -= OnNavigationCompleted;
            navigationCompletion.TrySetResult();
        }

        // The handler is attached before NavigateToString so a quickly raised NavigationCompleted
        // cannot be missed.
        VoiceToTextPdfExportWebView.NavigationCompleted += OnNavigationCompleted;
        VoiceToTextPdfExportWebView.NavigateToString(html);
        await navigationCompletion.Task;

        // The user has already confirmed the overwrite in the save dialog, so an existing file at
        // the path is removed before printing.
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }

        // Passing null uses the WebView's default print settings. The call reports success as a
        // bool, and false is turned into an exception so the caller's catch shows the failure
        // message.
        var success = await VoiceToTextPdfExportWebView.CoreWebView2.PrintToPdfAsync(
            filePath,
            null);

        if (!success)
        {
            throw new InvalidOperationException("PDF 文件生成失败。");
        }
    }

    /// <summary>
    /// Builds a complete HTML page with a fixed heading, page margins and Chinese-capable fonts
    /// around the escaped text, for use by ExportVoiceToTextPdfAsync.
    /// </summary>
    private static string BuildVoiceToTextPdfHtml(string text)
    {
        // The text is HTML-encoded before the line breaks are replaced, so the inserted <br />
        // tags are not escaped. \r\n is folded first so it makes one break, not two. For example
        // "a<b\r\nc" becomes "a&lt;b<br />c".
        var encodedText = WebUtility.HtmlEncode(text)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Replace("\n", "<br />", StringComparison.Ordinal);

        // The $$ raw string keeps the single braces of the CSS rules literal, and only the doubled
        // {{encodedText}} is interpolated.
        return $$"""
<!doctype html>
<html lang="zh-CN">
<head>
    <meta charset="utf-8" />
    <style>
        @page { margin: 20mm 18mm; }
        body {
            font-family: "Microsoft YaHei", "SimSun", sans-serif;
            color: #1f2937;
            font-size: 14px;
            line-height: 1.75;
        }
        h1 {
            font-size: 20px;
            margin: 0 0 18px;
        }
    </style>
</head>
<body>
    <h1>录音转文字</h1>
    <div>{{encodedText}}</div>
</body>
</html>
""";
    }

    private async void DownloadMaterialResource_OnClick(object sender, RoutedEventArgs e)
    {
        // Downloads the current material: after the generation block, nothing happens when no
        // material is selected, and the material-specific membership check runs last.
        if (BlockResultActionWhileGenerating())
        {
            return;
        }

        if (_currentMaterialResource == null)
        {
            return;
        }

        if (!EnsureVipForMaterialDownload())
        {
            return;
        }

        // The resource title, the fallback word "素材" and ".zip" are passed to
        // BuildDownloadFileName to form the suggested name.
        var defaultFileName = BuildDownloadFileName(_currentMaterialResource.Title, "素材", ".zip");
        var dialog = new SaveFileDialog
        {
            FileName = defaultFileName,
            DefaultExt = ".zip",
            Filter = "压缩文件 (*.zip)|*.zip|所有文件 (*.*)|*.*",
            AddExtension = true,
            OverwritePrompt = true
        };

        // Besides a cancel, an empty or whitespace path also ends the download before any request
        // is made.
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.FileName))
        {
            return;
        }

        try
        {
            // The button is disabled while downloading to prevent a second concurrent download.
            // The finally block restores its label and enabled state whether the download succeeds
            // or throws.
            DownloadMaterialResourceButton.IsEnabled = false;
            DownloadMaterialResourceButton.Content = "下载中...";
            await _materialResourceService.DownloadMaterialAsync(_currentMaterialResource, dialog.FileName);
            MessageBox.Show($"下载成功：{dialog.FileName}", "素材");
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(FriendlyErrorText.From(ex), "素材下载");
        }
        finally
        {
            DownloadMaterialResourceButton.Content = "素材下载";
            DownloadMaterialResourceButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// _userSession is replaced with a fresh UserSession.Load() before the check, so the stored
    /// status is read rather than the in-memory copy. Only the exact string "1" counts as a member.
    /// Anything else opens the VIP window with "101" and returns false.
    /// </summary>
    private bool EnsureVipForMaterialDownload()
    {
        _userSession = UserSession.Load();
        if (_userSession.VipStatus == "1")
        {
            return true;
        }

        OpenVipWindow("101");
        return false;
    }

    private void LoginEntry_OnClick(object sender, RoutedEventArgs e)
    {
        // For a logged-in user, the entry button just toggles the user menu popup instead of
        // opening the login dialog.
        if (_userSession.IsLoggedIn)
        {
            UserMenuPopup.Visibility = UserMenuPopup.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
            return;
        }

        var dialog = new LoginWindow(false)
        {
            Owner = this
        };

        // The session is adopted only when the dialog returns true and also supplies a non-null
        // LoginSession.
        if (dialog.ShowDialog() == true && dialog.LoginSession != null)
        {
            // The new session is stored first, then status sync, UI apply and saved-work refresh
            // run in that order. The same sequence appears in BindAccount_OnClick.
            _userSession = dialog.LoginSession;
            SyncUserRightStatus();
            ApplyUserSession();
            RefreshSavedWorksOnDemand();
        }
    }

    /// <summary>
    /// Each of these menu handlers opens the shared user overlay on a section named by a string
    /// key: Info, Points, Records, About, Complaint or Invoice.
    /// </summary>
    private void ShowUserInfo_OnClick(object sender, RoutedEventArgs e)
    {
        ShowUserInfoOverlay("Info");
    }

    private void ShowUserPoints_OnClick(object sender, RoutedEventArgs e)
    {
        ShowUserInfoOverlay("Points");
    }

    private void ShowConsumptionRecords_OnClick(object sender, RoutedEventArgs e)
    {
        ShowUserInfoOverlay("Records");
    }

    private void ShowAboutUs_OnClick(object sender, RoutedEventArgs e)
    {
        ShowUserInfoOverlay("About");
    }

    private void ShowComplaintReport_OnClick(object sender, RoutedEventArgs e)
    {
        // The complaint form needs a logged-in user. Otherwise the menu closes and the login flow
        // runs directly. The complaint overlay is not opened afterwards, even if the login
        // succeeds.
        if (!_userSession.IsLoggedIn)
        {
            UserMenuPopup.Visibility = Visibility.Collapsed;
            LoginEntry_OnClick(this, new RoutedEventArgs());
            return;
        }

        UserMenuPopup.Visibility = Visibility.Collapsed;
        ShowUserInfoOverlay("Complaint");
    }

    private void ComplaintReportControl_OnCloseRequested(object? sender, EventArgs e)
    {
        UserInfoOverlay.Visibility = Visibility.Collapsed;
    }

    private void AboutUsVersionText_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a triple click shows the parameters. WPF counts rapid consecutive clicks in
        // ClickCount, so single and double clicks are ignored.
        if (e.ClickCount != 3)
        {
            return;
        }

        // Marking the event handled stops the triple click from being processed further up the
        // element tree.
        e.Handled = true;
        var message = $"appid: YOUR_APP_ID{Environment.NewLine}df: {ApiContext.Df}{Environment.NewLine}osid: win{Environment.NewLine}version: {AppVersion}";
        MessageBox.Show(this, message, "应用参数", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ShowInvoice_OnClick(object sender, RoutedEventArgs e)
    {
        ShowUserInfoOverlay("Invoice");
    }

    private void CloseUserInfoOverlay_OnClick(object sender, RoutedEventArgs e)
    {
        UserInfoOverlay.Visibility = Visibility.Collapsed;
    }

    private async void CopyUserId_OnClick(object sender, RoutedEventArgs e)
    {
        // The user ID is copied as text only when logged in. Otherwise the click does nothing.
        if (_userSession.IsLoggedIn)
        {
            await CopyTextToClipboardAsync(_userSession.UserId.ToString(), "用户ID");
        }
    }

    private async void RefreshVip_OnClick(object sender, RoutedEventArgs e)
    {
        if (!_userSession.IsLoggedIn)
        {
            return;
        }

        // The button is disabled and relabelled during the refresh. The finally block restores
        // "刷新会员" and re-enables it even when the refresh throws.
        RefreshVipButton.IsEnabled = false;
        RefreshVipButton.Content = "刷新中";
        try
        {
            await RefreshVipStatusAsync(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(FriendlyErrorText.From(ex), "刷新会员");
        }
        finally
        {
            RefreshVipButton.Content = "刷新会员";
            RefreshVipButton.IsEnabled = true;
        }
    }

    private void BindAccount_OnClick(object sender, RoutedEventArgs e)
    {
        // Works like the login path but constructs LoginWindow with true and has no logged-in
        // check, so it can run while a session exists.
        var dialog = new LoginWindow(true)
        {
            Owner = this
        };

        if (dialog.ShowDialog() == true && dialog.LoginSession != null)
        {
            _userSession = dialog.LoginSession;
            SyncUserRightStatus();
            ApplyUserSession();
            RefreshSavedWorksOnDemand();
        }
    }

    private void UserLogout_OnClick(object sender, RoutedEventArgs e)
    {
        UserMenuPopup.Visibility = Visibility.Collapsed;
        UserInfoOverlay.Visibility = Visibility.Collapsed;
        // The session is cleared and the API context reset to user 0 with an empty sid before
        // ApplyUserSession, so the UI and the saved-works refresh both see the logged-out state.
        _userSession.Clear();
        ApiContext.SetUserId(0);
        ApiContext.SetSid(string.Empty);
        ApplyUserSession();
        RefreshSavedWorksOnDemand();
    }

    private void BuyOilPackage_OnClick(object sender, RoutedEventArgs e)
    {
        // Opens the VIP window with "103".
        OpenVipWindow("103");
    }

    private void ShowAddPointRecords_OnClick(object sender, RoutedEventArgs e)
    {
        // true selects the added-points tab, and false (below) selects the consumed-points tab.
        SetPointRecordTab(true);
    }

    private void ShowConsumePointRecords_OnClick(object sender, RoutedEventArgs e)
    {
        SetPointRecordTab(false);
    }

    /// <summary>
    /// Loads the writing catalog, guarantees at least one category, picks the initial category
    /// type, and renders categories and cards for it.
    /// </summary>
    private void InitializeWritingCatalog()
    {
        LogWritingCatalog("INIT_START", "Writing catalog initialization started.");
        LoadWritingCatalogData();

        if (_writingCategories.Count == 0)
        {
            // The five fallback categories use types "10" to "14", the same types used by
            // BuildFallbackWritingTemplates, so the fallback cards line up with the fallback
            // categories.
            _writingCategories.AddRange(new[]
            {
                new WritingCategoryItem("10", "机关单位"),
                new WritingCategoryItem("11", "职场"),
                new WritingCategoryItem("12", "社交媒体"),
                new WritingCategoryItem("13", "内容创作"),
                new WritingCategoryItem("14", "教育")
            });
            LogWritingCatalog("FALLBACK_CATEGORIES", $"Applied fallback categories, count={_writingCategories.Count}.");
        }

        // Index 0 is always present because the fallback above runs on an empty list. If templates
        // exist but none has the first category's type, the first template's type is used instead.
        // For example, first category "10" with templates only of type "20" gives "20".
        var initialType = _writingCategories[0].Type;
        if (_writingTemplates.Count > 0 && _writingTemplates.All(item => item.Type != initialType))
        {
            initialType = _writingTemplates[0].Type;
        }

        _selectedWritingCategoryType = initialType;
        RenderWritingCategories(initialType);
        RenderWritingCards(initialType);
        LogWritingCatalog("INIT_DONE", $"Init finished. selectedType={initialType}, categoryCount={_writingCategories.Count}, templateCount={_writingTemplates.Count}.");
    }

    /// <summary>
    /// Clears both lists first, so each call replaces the catalog rather than appending to it. The
    /// JSON options accept trailing commas and property names in any case.
    /// </summary>
    private void LoadWritingCatalogData()
    {
        _writingCategories.Clear();
        _writingTemplates.Clear();

        var options = new JsonSerializerOptions
        {
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true
        };

        if (!string.IsNullOrWhiteSpace(BuiltInWritingSortJson))
        {
            try
            {
                var sortBytes = Encoding.UTF8.GetBytes(BuiltInWritingSortJson);
                LogWritingCatalog("RESOURCE_READ", $"sort.json bytes={sortBytes.Length}");

                // A parse error is caught and logged, and the categories stay empty so the
                // caller's fallback applies. Entries with a blank type or title are skipped.
                var sortData = JsonSerializer.Deserialize<WritingSortRoot>(sortBytes, options);
                if (sortData?.Sorts != null)
                {
                    _writingCategories.AddRange(
                        sortData.Sorts
                            .Where(item => !string.IsNullOrWhiteSpace(item.Type) && !string.IsNullOrWhiteSpace(item.Title))
                            .Select(item => new WritingCategoryItem(item.Type, item.Title)));
                    LogWritingCatalog("CATEGORY_LOAD", $"Loaded categories count={_writingCategories.Count}");
                }
            }
            catch (Exception ex)
            {
                LogWritingCatalog("SORT_LOAD_ERROR", ex.ToString());
            }
        }

        // Templates are loaded in three tiers: the JSON parser, then a text-based fallback parser
        // over the same string, and finally the hard-coded list.
        if (!string.IsNullOrWhiteSpace(BuiltInWritingTemplatesJson))
        {
            try
            {
                _writingTemplates.AddRange(LoadWritingTemplatesFromJson(BuiltInWritingTemplatesJson, "built-in write.json"));
                LogWritingCatalog("TEMPLATE_LOAD", $"Loaded templates count={_writingTemplates.Count}");

                // The text fallback also runs when the JSON parses without error but yields no
                // templates, not only when it throws.
                if (_writingTemplates.Count == 0)
                {
                    _writingTemplates.AddRange(LoadWritingTemplatesFromFallbackText(BuiltInWritingTemplatesJson));
                    LogWritingCatalog("TEMPLATE_EMPTY_FALLBACK_LOAD", $"Loaded fallback templates count={_writingTemplates.Count}");
                }

            }
            catch (Exception ex)
            {
                LogWritingCatalog("WRITE_LOAD_ERROR", ex.ToString());
                _writingTemplates.AddRange(LoadWritingTemplatesFromFallbackText(BuiltInWritingTemplatesJson));
                LogWritingCatalog("TEMPLATE_FALLBACK_LOAD", $"Loaded fallback templates count={_writingTemplates.Count}");
            }
        }

        // This last tier also covers a blank template string, where neither parser runs.
        if (_writingTemplates.Count == 0)
        {
            _writingTemplates.AddRange(BuildFallbackWritingTemplates());
            LogWritingCatalog("TEMPLATE_BUILTIN_FALLBACK_LOAD", $"Loaded built-in fallback templates count={_writingTemplates.Count}");
        }
    }

    /// <summary>
    /// Ten fixed templates: five of type "10", two of "11", and one each of "12", "13" and "14".
    /// Each uses DefaultWritingTemplatePromptIds and the Step kind, with order numbers restarting
    /// at 1 inside each type.
    /// </summary>
    private static IReadOnlyList<WritingTemplateItem> BuildFallbackWritingTemplates()
    {
        return new[]
        {
            new WritingTemplateItem("10", "通知", "生成通知、公告、工作安排等常用公文。", DefaultWritingTemplatePromptIds, 1, WritingTemplateKind.Step, new[] { "关于召开会议的通知", "关于开展专项工作的通知" }, new[] { "会议", "专项工作" }),
            new WritingTemplateItem("10", "工作总结", "生成阶段性总结、年度总结、专项工作总结。", DefaultWritingTemplatePromptIds, 2, WritingTemplateKind.Step, new[] { "年度工作总结", "专项工作总结" }, new[] { "成效", "问题", "计划" }),
            new WritingTemplateItem("10", "工作报告", "生成汇报材料、调研报告、情况报告。", DefaultWritingTemplatePromptIds, 3, WritingTemplateKind.Step, new[] { "工作汇报", "调研报告", "情况报告" }, new[] { "背景", "措施", "成效" }),
            new WritingTemplateItem("10", "会议纪要", "根据会议主题和要点生成会议纪要。", DefaultWritingTemplatePromptIds, 4, WritingTemplateKind.Step, new[] { "会议纪要" }, new[] { "会议", "议题", "要求" }),
            new WritingTemplateItem("10", "发言稿", "生成会议发言、表态发言、交流发言。", DefaultWritingTemplatePromptIds, 5, WritingTemplateKind.Step, new[] { "会议发言稿", "表态发言稿" }, new[] { "主题", "身份", "场景" }),
            new WritingTemplateItem("11", "述职报告", "生成个人述职、岗位履职、年度述职材料。", DefaultWritingTemplatePromptIds, 1, WritingTemplateKind.Step, new[] { "个人述职报告" }, new[] { "职责", "成绩", "不足" }),
            new WritingTemplateItem("11", "请假条", "生成规范请假条。", DefaultWritingTemplatePromptIds, 2, WritingTemplateKind.Step, new[] { "请假条" }, new[] { "原因", "时间" }),
            new WritingTemplateItem("12", "朋友圈文案", "生成适合社交媒体发布的文案。", DefaultWritingTemplatePromptIds, 1, WritingTemplateKind.Step, new[] { "朋友圈文案" }, new[] { "主题", "风格" }),
            new WritingTemplateItem("13", "活动策划", "生成活动方案、流程和宣传文案。", DefaultWritingTemplatePromptIds, 1, WritingTemplateKind.Step, new[] { "活动策划方案" }, new[] { "主题", "地点", "时间" }),
            new WritingTemplateItem("14", "作文", "生成作文提纲和范文。", DefaultWritingTemplatePromptIds, 1, WritingTemplateKind.Step, new[] { "作文" }, new[] { "主题", "素材" })
        };
    }

    /// <summary>
    /// Reads the sample categories from the "items" array of sample_categories.json, selects the
    /// first category, and binds an empty article list. No articles are fetched here.
    /// </summary>
    private void InitializeSampleCatalog()
    {
        _sampleCategories.Clear();
        var categoryFile = FindResourceFile("sample_categories.json");
        if (categoryFile != null)
        {
            try
            {
                // Any parse error is swallowed silently. Categories added before the error stay in
                // the list, because each one is added inside the loop.
                using var doc = JsonDocument.Parse(ReadJsonBytes(categoryFile), new JsonDocumentOptions { AllowTrailingCommas = true });
                if (doc.RootElement.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in items.EnumerateArray())
                    {
                        var id = item.TryGetProperty("id", out var idEl) ? ReadInt(idEl) : 0;
                        var name = item.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? string.Empty : string.Empty;
                        // An entry is kept only when its id reads as greater than zero and its
                        // name is non-blank. A missing "id" counts as 0 and a missing "name" as
                        // empty, so both are dropped.
                        if (id > 0 && !string.IsNullOrWhiteSpace(name))
                        {
                            _sampleCategories.Add(new SampleCategoryItem { Id = id, Name = name });
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        if (_sampleCategories.Count == 0)
        {
            _sampleCategories.AddRange(BuildFallbackSampleCategories());
        }

        // This guard matters if BuildFallbackSampleCategories also returns nothing. In that case
        // nothing is selected or bound.
        if (_sampleCategories.Count > 0)
        {
            _sampleCategories[0].IsSelected = true;
            _sampleArticles.Clear();
            _sampleArticles.AddRange(Array.Empty<SampleArticleItem>());
            RefreshSampleCategoryItems();
            SampleArticleItemsControl.ItemsSource = _sampleArticles;
        }
    }

    /// <summary>
    /// Selection flags are set on the stored instance with the same Id, because the items shown in
    /// the UI are copies made by RefreshSampleCategoryItems. When no stored match exists, the
    /// passed object is used. Every category sharing that Id is marked selected.
    /// </summary>
    private async Task LoadSampleArticlesAsync(SampleCategoryItem category)
    {
        var selectedCategory = _sampleCategories.FirstOrDefault(item => item.Id == category.Id) ?? category;
        foreach (var item in _sampleCategories)
        {
            item.IsSelected = item.Id == selectedCategory.Id;
        }

        RefreshSampleCategoryItems();
        SampleLoadingText.Visibility = Visibility.Visible;
        SampleEmptyState.Visibility = Visibility.Collapsed;
        // ItemsSource is cleared so old articles vanish during loading. Assigning the same list
        // instance again later is then a real change that rebinds the control.
        SampleArticleItemsControl.ItemsSource = null;
        SampleDetailPanel.Visibility = Visibility.Collapsed;
        SampleListPanel.Visibility = Visibility.Visible;

        IReadOnlyList<SampleArticleItem> articles;
        try
        {
            // Only page 1 is requested. Any exception becomes an empty list, which leads to the
            // empty state below instead of an error message.
            articles = await _sampleArticleService.GetArticlesAsync(selectedCategory.Id, selectedCategory.Name, 1);
        }
        catch (System.Exception)
        {
            articles = Array.Empty<SampleArticleItem>();
        }

        _sampleArticles.Clear();
        _sampleArticles.AddRange(articles);
        if (_sampleArticles.Count > 0)
        {
            // The first article is pre-selected whenever the list is non-empty.
            _sampleArticles[0].IsSelected = true;
        }
        SampleLoadingText.Visibility = Visibility.Collapsed;
        SampleArticleItemsControl.ItemsSource = _sampleArticles;
        SampleEmptyState.Visibility = _sampleArticles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RefreshSampleCategoryItems()
    {
        // Setting null first forces a rebind, since WPF raises no change when a dependency
        // property receives an equal value. The copies carry the current IsSelected flags, but
        // changes made to them do not reach _sampleCategories.
        SampleCategoryItemsControl.ItemsSource = null;
        SampleCategoryItemsControl.ItemsSource = _sampleCategories
            .Select(item => new SampleCategoryItem
            {
                Id = item.Id,
                Name = item.Name,
                IsSelected = item.IsSelected
            })
            .ToList();
    }
}
