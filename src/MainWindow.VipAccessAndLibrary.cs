/*
 * Implements the main window's membership gating and its content library screens: sample articles,
 * document templates, material resources, and the keyword extraction and format conversion tool
 * pages. Feature handlers pass through a chain of checks before running. First comes guest or
 * account login, then a possible bind of a guest account to a real one, then a membership check
 * that opens the purchase window. Each check reloads `_userSession` from storage before reading
 * it. Service errors go through `HandleVipOrOilPackageRequired`, which matches the message text
 * and routes the user to the purchase window. Only when it returns false does a handler show its
 * own error.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using welvatia.Models;
using welvatia.Services;
using welvatia.Utils;

namespace welvatia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Opens the modal purchase window with the given product type. It reloads the session
        /// first so the dialog sees the latest stored state. After the dialog closes, it reapplies
        /// the session to the UI, stamps the refresh time, and starts a background status refresh
        /// without awaiting it.
        /// </summary>
        private void OpenVipWindow(string productType)
        {
            _userSession = UserSession.Load();
            UserMenuPopup.Visibility = Visibility.Collapsed;
            var window = new VipWindow(_userSession, productType)
            {
                Owner = this
            };

            window.ShowDialog();
            ApplyUserSession();
            _lastVipStatusRefreshUtc = DateTime.UtcNow;
            // The discard starts the refresh without blocking this handler. Any exception from
            // that task is not observed here.
            _ = RefreshVipStatusAfterPurchaseAsync();
        }

        /// <summary>
        /// Re-reads membership status after the purchase window closes, since a purchase may not
        /// show up at once. It refreshes once, and if `VipStatus` is still not "1", waits six
        /// seconds and refreshes a single time more.
        /// </summary>
        private async Task RefreshVipStatusAfterPurchaseAsync()
        {
            await RefreshVipStatusAsync(false);

            if (_userSession.VipStatus == "1")
            {
                return;
            }

            await Task.Delay(TimeSpan.FromSeconds(6));
            await RefreshVipStatusAsync(false);
        }

        /// <summary>
        /// Returns true at once for a logged-in account. Otherwise it shows the login window, and
        /// on success adopts that session, syncs rights and refreshes the UI. Closing the window
        /// without a session returns false. Unlike the guest path, this method does not write the
        /// user id and sid into `ApiContext`.
        /// </summary>
        private bool EnsureLoggedInForVip()
        {
            if (_userSession.IsAccountLoggedIn)
            {
                return true;
            }

            var window = new LoginWindow(false) { Owner = this };
            var result = window.ShowDialog();
            if (result == true && window.LoginSession != null)
            {
                _userSession = window.LoginSession;
                SyncUserRightStatus();
                ApplyUserSession();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Guarantees some session before a feature runs. If nobody is logged in, it silently
        /// creates a guest session, then applies the channel-specific binding rule in
        /// `EnsureHuaweiGuestIsBound`. It returns false if the guest login throws, after showing
        /// the error.
        /// </summary>
        private bool EnsureLoggedInForFeature()
        {
            _userSession = UserSession.Load();
            if (_userSession.IsLoggedIn)
            {
                return EnsureHuaweiGuestIsBound();
            }

            try
            {
                // Runs the async guest login on the thread pool and blocks this call until it
                // completes, so the method can stay synchronous for its callers.
                var guestResult = Task.Run(() => _loginService.LoginAsGuestAsync()).GetAwaiter().GetResult();
                _userSession.UserId = guestResult.UserId;
                _userSession.Sid = guestResult.Sid;
                // A guest (GuestId > 0) gets its numeric user id as the display name; otherwise
                // the name returned by the server is kept.
                _userSession.UserName = guestResult.GuestId > 0 ? guestResult.UserId.ToString() : guestResult.UserName;
                _userSession.Telephone = guestResult.Telephone;
                _userSession.UserImage = guestResult.UserImage;
                _userSession.IsGuest = guestResult.GuestId > 0;
                _userSession.GuestId = guestResult.GuestId;
                // The session is saved before the ids are pushed into `ApiContext`, so later
                // `UserSession.Load()` calls in the same flow read the guest identity.
                _userSession.Save();

                ApiContext.SetUserId(_userSession.UserId);
                ApiContext.SetSid(_userSession.Sid);
                SyncUserRightStatus();
                ApplyUserSession();
                return EnsureHuaweiGuestIsBound();
            }
            catch (Exception ex)
            {
                MessageBox.Show(FriendlyErrorText.From(ex), "游客登录");
                return false;
            }
        }

        /// <summary>
        /// Returns true unless the channel key is "huawei" (case-insensitive) and the session is a
        /// guest. In that case the user must log in through the login window. After a successful
        /// login it adopts the session and reloads saved works. It still returns false, so the
        /// action that called it does not run in this call.
        /// </summary>
        private bool EnsureHuaweiGuestIsBound()
        {
            if (!string.Equals(ApiContext.ChannelKey, "huawei", StringComparison.OrdinalIgnoreCase) ||
                _userSession.GuestId <= 0)
            {
                return true;
            }

            var window = new LoginWindow(false) { Owner = this };
            if (window.ShowDialog() != true || window.LoginSession == null)
            {
                return false;
            }

            _userSession = window.LoginSession;
            SyncUserRightStatus();
            ApplyUserSession();
            RefreshSavedWorksOnDemand();
            return false;
        }

        /// <summary>
        /// Binds a guest that already holds membership (GuestId &gt; 0 and VipStatus "1") to a real
        /// account. Sessions that are not guests, or guests without membership, pass straight
        /// through with true. For a guest member it returns true only when the login window yields
        /// a session, which then replaces the guest and is pushed into `ApiContext`.
        /// </summary>
        private bool EnsureGuestVipBinding()
        {
            _userSession = UserSession.Load();
            if (_userSession.GuestId <= 0 || _userSession.VipStatus != "1")
            {
                return true;
            }

            // The `true` argument to `LoginWindow` is passed only on this binding path; the other
            // login prompts in this file pass `false`.
            var window = new LoginWindow(true) { Owner = this };
            // The flag is raised only while the binding dialog is open. The `finally` clears it
            // even if `ShowDialog` throws.
            _guestBindingPromptShowing = true;
            bool? result;
            try
            {
                result = window.ShowDialog();
            }
            finally
            {
                _guestBindingPromptShowing = false;
            }
            if (result != true || window.LoginSession == null)
            {
                return false;
            }

            _userSession = window.LoginSession;
            ApiContext.SetUserId(_userSession.UserId);
            ApiContext.SetSid(_userSession.Sid);
            SyncUserRightStatus();
            ApplyUserSession();
            RefreshSavedWorksOnDemand();
            return true;
        }

        /// <summary>
        /// Startup hook declared `async void`, so nothing awaits it. A failed status refresh is
        /// swallowed so that the binding check still runs on whatever status is stored locally.
        /// </summary>
        private async void EnsureGuestVipBindingOnStartup()
        {
            try
            {
                await RefreshVipStatusAsync(false);
            }
            catch
            {
            }

            EnsureGuestVipBinding();
        }

        /// <summary>
        /// Gate for result actions such as copy, export and keyword extraction. It requires a
        /// session (guest or account), then membership. A member guest is also sent through account
        /// binding. A non-member gets the purchase window opened with product type "101" and the
        /// action is cancelled.
        /// </summary>
        private bool EnsureVipForResultAction()
        {
            if (!EnsureLoggedInForFeature())
            {
                return false;
            }

            _userSession = UserSession.Load();
            if (_userSession.VipStatus == "1")
            {
                return EnsureGuestVipBinding();
            }

            OpenVipWindow("101");
            return false;
        }

        /// <summary>
        /// Translates a failed service call into a purchase prompt. It returns true when it handled
        /// the error (opened a prompt or login), and false when the caller should show its own
        /// message. The checks run in a fixed order, and the order decides which prompt appears.
        /// </summary>
        private bool HandleVipOrOilPackageRequired(Exception ex, string title)
        {
            var message = ex.Message;
            _userSession = UserSession.Load();

            // A message asking to log in before ordering triggers the guest/login flow instead of
            // a purchase prompt.
            if (message.Contains("请登录后再下单", StringComparison.Ordinal))
            {
                EnsureLoggedInForFeature();
                return true;
            }

            if (ex is AipptApiException apiEx)
            {
                // For `AipptApiException`, code 200306 in either the business or transport code is
                // treated as a usage limit. So is code 420 when the text matches a usage-limit
                // phrase.
                if (apiEx.BusinessCode == 200306 ||
                    apiEx.Code == 200306 ||
                    (apiEx.Code == 420 && IsUsageLimitMessage(message)))
                {
                    return OpenVipOrOilPackageByCurrentStatus(message, title);
                }
            }
            if (ex is FormatConversionApiException formatApiEx &&
                formatApiEx.Code == 400 &&
                IsUsageLimitMessage(message))
            {
                return OpenVipOrOilPackageByCurrentStatus(message, title);
            }
            // This generic usage-limit test runs before the member-required test. For example,
            // "试用次数已用尽" appears in both phrase lists, so it reaches the current-status prompt
            // here, not the direct "101" purchase below.
            if (IsUsageLimitMessage(message))
            {
                return OpenVipOrOilPackageByCurrentStatus(message, title);
            }
            if (IsVipRequiredMessage(message))
            {
                OpenVipWindow("101");
                return true;
            }

            // The package phrase list also contains the usage-limit phrases, but those were
            // already caught above. Only the remaining phrases (balance, points, recharge and
            // similar) reach this branch.
            if (IsOilPackageRequiredMessage(message))
            {
                return OpenVipOrOilPackageByCurrentStatus(message, title);
            }

            return false;
        }

        /// <summary>
        /// Prompt text shown to non-members when the server reports a usage limit, and used as a
        /// fallback when the server message is blank.
        /// </summary>
        private const string UsageLimitOpenVipMessage = "今日免费次数已用完，开通会员即可继续使用。";

        /// <summary>
        /// Shows a confirm prompt and then opens the purchase window for the product that fits the
        /// current status. Members get "103" and non-members "101". A non-member hitting a usage
        /// limit sees the fixed prompt; any other message is shown as the server sent it. For
        /// example, a member who is told "余额不足" sees that text and, on confirm, opens "103". It
        /// returns true even when the user declines, because the error counts as handled.
        /// </summary>
        private bool OpenVipOrOilPackageByCurrentStatus(string message, string title)
        {
            var isVip = _userSession.VipStatus == "1";
            var normalizedMessage = !isVip && IsUsageLimitMessage(message)
                ? UsageLimitOpenVipMessage
                : message;
            if (string.IsNullOrWhiteSpace(normalizedMessage))
            {
                normalizedMessage = UsageLimitOpenVipMessage;
            }

            if (!UsageLimitPromptWindow.Confirm(this, normalizedMessage, title))
            {
                return true;
            }

            OpenVipWindow(isVip ? "103" : "101");
            return true;
        }

        /// <summary>
        /// Case-insensitive substring match against phrases saying the user is not a member or must
        /// buy membership. Null, empty or whitespace text never matches.
        /// </summary>
        private static bool IsVipRequiredMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            var text = message.Trim();
            return text.Contains("非会员", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("不是会员", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("请购买会员", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("购买会员", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("开通会员", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("试用次数已用尽", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches phrases about insufficient balance, points, quota or remaining uses, or a
        /// request to recharge. It is a superset of `IsUsageLimitMessage`'s phrases.
        /// </summary>
        private static bool IsOilPackageRequiredMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            var text = message.Trim();
            return text.Contains("加油包", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("积分不足", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("余额不足", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("次数不足", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("次数已用", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("今日次数", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("明日再用", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("额度不足", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("点数不足", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("金币不足", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("权益不足", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("请充值", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("次数用尽", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("次数用完", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Narrow match for "uses exhausted" style messages. Both the status-based prompt and the
        /// non-member text replacement depend on it.
        /// </summary>
        private static bool IsUsageLimitMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            var text = message.Trim();
            return text.Contains("次数已用", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("今日次数", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("试用次数已用尽", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("次数用尽", StringComparison.OrdinalIgnoreCase) ||
                   text.Contains("次数用完", StringComparison.OrdinalIgnoreCase);
        }

        private async void SampleCategory_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.DataContext is not SampleCategoryItem category)
            {
                return;
            }

            await LoadSampleArticlesAsync(category);
        }

        /// <summary>
        /// Opens a sample article in the detail panel. It marks only the clicked article as
        /// selected and swaps the list for the detail view. For logged-in users it refreshes
        /// membership before deciding how much text to show.
        /// </summary>
        private async void OpenSampleArticle_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.DataContext is not SampleArticleItem article)
            {
                return;
            }

            foreach (var item in _sampleArticles)
            {
                item.IsSelected = item.Id == article.Id;
            }

            // Setting `ItemsSource` to null and back makes the control regenerate its items. The
            // new `IsSelected` values then render even if the items raise no change notification.
            SampleArticleItemsControl.ItemsSource = null;
            SampleArticleItemsControl.ItemsSource = _sampleArticles;

            _currentSampleArticle = article;
            SampleListPanel.Visibility = Visibility.Collapsed;
            SampleDetailPanel.Visibility = Visibility.Visible;
            SampleDetailTitleText.Text = article.Title;
            SampleDetailCategoryText.Text = article.CategoryName;
            SampleDetailScrollViewer.ScrollToTop();
            if (_userSession.IsLoggedIn)
            {
                await RefreshVipStatusAsync(false);
            }
            ApplySampleDetailAccessState();
        }

        /// <summary>
        /// Decides full or preview content for the open article, and sets the lock overlay and its
        /// texts. Membership here is looser than the "1" check used elsewhere: "true", "vip"
        /// (case-insensitive), or any positive integer counts. For example, "2" unlocks the content
        /// here but fails `EnsureVipForResultAction`. The overlay wording depends only on whether
        /// the user is logged in.
        /// </summary>
        private void ApplySampleDetailAccessState()
        {
            if (SampleDetailLockedOverlay == null)
            {
                return;
            }

            var vipStatus = _userSession.VipStatus?.Trim();
            var isVip = string.Equals(vipStatus, "true", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(vipStatus, "vip", StringComparison.OrdinalIgnoreCase) ||
                        (int.TryParse(vipStatus, out var vipNumber) && vipNumber > 0);
            var isLoggedIn = _userSession.IsLoggedIn;

            if (_currentSampleArticle != null)
            {
                // Members read the HTML body stripped to plain text when HTML exists, falling back
                // to `Text`. Non-members always get a preview built from `Text`.
                var fullContent = string.IsNullOrWhiteSpace(_currentSampleArticle.Html)
                    ? _currentSampleArticle.Text
                    : SampleArticleService.StripHtml(_currentSampleArticle.Html);
                SampleDetailContentText.Text = isVip
                    ? fullContent
                    : BuildSampleArticlePreview(_currentSampleArticle.Text);
            }

            SampleDetailLockedOverlay.Visibility = isVip ? Visibility.Collapsed : Visibility.Visible;
            SampleDetailLockedTitleText.Text = isLoggedIn ? "开通会员查看完整内容" : "登录后查看完整内容";
            SampleDetailLockedHintText.Text = isLoggedIn ? "开通会员后即可查看完整范文" : "登录后即可查看完整范文";
        }

        /// <summary>
        /// Returns the text unchanged when it has at most 180 characters, and null becomes an empty
        /// string. A 500-character text is cut to its first 180 characters, trailing whitespace is
        /// trimmed, and a blank line plus a membership notice is appended.
        /// </summary>
        private static string BuildSampleArticlePreview(string? content)
        {
            var text = content ?? string.Empty;
            return text.Length <= 180
                ? text
                : text.Substring(0, 180).TrimEnd() + "\n\n（仅显示部分内容，开通会员后查看完整范文。）";
        }

        /// <summary>
        /// Leaving the detail view is refused while a generation is running. The same guard
        /// protects the other back buttons in this file.
        /// </summary>
        private void BackToSampleList_OnClick(object sender, RoutedEventArgs e)
        {
            if (BlockResultActionWhileGenerating())
            {
                return;
            }

            SampleDetailPanel.Visibility = Visibility.Collapsed;
            SampleListPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The membership gate runs before the generation guard, so a non-member may see the
        /// purchase window even while a generation is running.
        /// </summary>
        private async void CopySampleArticle_OnClick(object sender, RoutedEventArgs e)
        {
            if (!EnsureVipForResultAction())
            {
                return;
            }

            if (BlockResultActionWhileGenerating())
            {
                return;
            }

            if (_currentSampleArticle == null || string.IsNullOrWhiteSpace(_currentSampleArticle.Text))
            {
                return;
            }

            await CopyTextToClipboardAsync(_currentSampleArticle.Text, "范文");
        }

        /// <summary>
        /// Exports the current article's plain `Text` to a .docx file. The default name is the
        /// sanitized title plus a local timestamp (yyyyMMddHHmmss). Export failures are reported in
        /// a message box and not rethrown.
        /// </summary>
        private void ExportSampleArticle_OnClick(object sender, RoutedEventArgs e)
        {
            if (!EnsureVipForResultAction())
            {
                return;
            }

            if (BlockResultActionWhileGenerating())
            {
                return;
            }

            if (_currentSampleArticle == null || string.IsNullOrWhiteSpace(_currentSampleArticle.Text))
            {
                return;
            }

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = $"{SanitizeFileName(_currentSampleArticle.Title)}_{DateTime.Now:yyyyMMddHHmmss}.docx",
                DefaultExt = ".docx",
                Filter = "Word 文档 (*.docx)|*.docx|所有文件 (*.*)|*.*",
                AddExtension = true,
                OverwritePrompt = true
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                DocxExportHelper.ExportPlainText(dialog.FileName, _currentSampleArticle.Text);
                MessageBox.Show("导出成功。", "范文");
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败：" + FriendlyErrorText.From(ex), "范文");
            }
        }

        /// <summary>
        /// Switches the template list to the clicked category and kicks off the template preload
        /// from the API.
        /// </summary>
        private void DocumentTemplateCategory_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.DataContext is not DocumentTemplateCategoryItem category)
            {
                return;
            }

            SelectDocumentTemplateCategory(category.Name, showList: true);
            StartDocumentTemplateApiPreload();
        }

        private void OpenDocumentTemplate_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.DataContext is not DocumentTemplateItem template)
            {
                return;
            }

            StartDocumentTemplateApiPreload();
            OpenDocumentTemplateDetail(template);
        }

        /// <summary>
        /// Shows a template's detail view. Items are matched by `Title`, so templates that share a
        /// title are all marked selected. Access state is applied before the membership refresh,
        /// and this method does not reapply it after the refresh.
        /// </summary>
        private async void OpenDocumentTemplateDetail(DocumentTemplateItem template)
        {
            foreach (var item in _documentTemplates)
            {
                item.IsSelected = item.Title == template.Title;
            }

            DocumentTemplateItemsControl.ItemsSource = null;
            DocumentTemplateItemsControl.ItemsSource = _documentTemplates;

            _currentDocumentTemplate = template;
            TemplateListPanel.Visibility = Visibility.Collapsed;
            TemplateDetailPanel.Visibility = Visibility.Visible;
            TemplateDetailTitleText.Text = template.Title;
            TemplateDetailCategoryText.Text = template.CategoryName;
            ApplyTemplateDetailAccessState();
            TemplateDetailScrollViewer.ScrollToTop();
            if (_userSession.IsLoggedIn)
            {
                await RefreshVipStatusAsync(false);
            }
        }

        /// <summary>
        /// Members see every preview image. Others see only the first, via `Take(1)`, which yields
        /// an empty list when there are none, and the lock overlay is shown. Membership uses the
        /// same loose rule as the sample detail.
        /// </summary>
        private void ApplyTemplateDetailAccessState()
        {
            if (TemplateDetailLockedOverlay == null || _currentDocumentTemplate == null)
            {
                return;
            }

            var vipStatus = _userSession.VipStatus?.Trim();
            var isVip = string.Equals(vipStatus, "true", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(vipStatus, "vip", StringComparison.OrdinalIgnoreCase) ||
                        (int.TryParse(vipStatus, out var vipNumber) && vipNumber > 0);

            TemplatePreviewImagesItemsControl.ItemsSource = isVip
                ? _currentDocumentTemplate.PreviewImages
                : _currentDocumentTemplate.PreviewImages.Take(1).ToList();

            TemplateDetailLockedOverlay.Visibility = isVip ? Visibility.Collapsed : Visibility.Visible;
            TemplateDetailLockedTitleText.Text = _userSession.IsLoggedIn ? "开通会员查看完整内容" : "登录后查看完整内容";
            TemplateDetailLockedHintText.Text = _userSession.IsLoggedIn ? "开通会员后即可查看完整模版" : "登录后即可查看完整模版";
        }

        private void BackToTemplateList_OnClick(object sender, RoutedEventArgs e)
        {
            if (BlockResultActionWhileGenerating())
            {
                return;
            }

            TemplateDetailPanel.Visibility = Visibility.Collapsed;
            TemplateListPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Downloads the current template to a user-chosen path. The guard order is: no download
        /// during a generation, then a template with a URL, then membership, then the save dialog.
        /// The button is disabled and relabelled during the download and restored in `finally`,
        /// whether the download succeeded or failed.
        /// </summary>
        private async void DownloadDocumentTemplate_OnClick(object sender, RoutedEventArgs e)
        {
            if (BlockResultActionWhileGenerating())
            {
                return;
            }

            if (_currentDocumentTemplate == null || string.IsNullOrWhiteSpace(_currentDocumentTemplate.DownloadUrl))
            {
                return;
            }

            if (!EnsureVipForTemplateDownload())
            {
                return;
            }

            var defaultName = BuildDownloadFileName(_currentDocumentTemplate.Title, "模版", ".docx");
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = defaultName,
                DefaultExt = ".docx",
                Filter = "Word 文档 (*.docx)|*.docx|所有文件 (*.*)|*.*",
                AddExtension = true,
                OverwritePrompt = true
            };

            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.FileName))
            {
                return;
            }

            try
            {
                DownloadDocumentTemplateButton.IsEnabled = false;
                DownloadDocumentTemplateButton.Content = "下载中...";
                await _documentTemplateService.DownloadTemplateAsync(_currentDocumentTemplate, dialog.FileName);
                MessageBox.Show("下载成功：" + dialog.FileName, "模版");
            }
            catch (Exception ex)
            {
                MessageBox.Show(FriendlyErrorText.From(ex), "模版下载");
            }
            finally
            {
                DownloadDocumentTemplateButton.Content = "模版下载";
                DownloadDocumentTemplateButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Strict check that reloads the session and accepts only VipStatus "1". Unlike
        /// `EnsureVipForResultAction`, it does not create a guest session first. A non-member gets
        /// the purchase window with product type "101".
        /// </summary>
        private bool EnsureVipForTemplateDownload()
        {
            _userSession = UserSession.Load();
            if (_userSession.VipStatus == "1")
            {
                return true;
            }

            OpenVipWindow("101");
            return false;
        }

        /// <summary>
        /// Selects a material category, loading resources from the API on the first click that
        /// finds them not yet loaded.
        /// </summary>
        private async void MaterialCategory_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.DataContext is not MaterialResourceCategoryItem category)
            {
                return;
            }

            SelectMaterialResourceCategory(category.Name);
            if (!_materialResourcesLoadedFromApi)
            {
                await LoadMaterialResourcesFromApiAsync();
            }
        }

        private void MaterialSearchButton_OnClick(object sender, RoutedEventArgs e)
        {
            _materialSearchText = GetMaterialSearchText();
            RefreshMaterialResourceItems();
        }

        /// <summary>
        /// Hides the category panel while a search is typed. The handler returns early while the
        /// list or empty-state elements are still null, so it can fire before those controls exist.
        /// </summary>
        private void MaterialSearchTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            _materialSearchText = GetMaterialSearchText();
            if (MaterialCategoryPanel != null)
            {
                MaterialCategoryPanel.Visibility = string.IsNullOrWhiteSpace(_materialSearchText)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            if (MaterialResourceItemsControl == null || MaterialEmptyState == null)
            {
                return;
            }

            RefreshMaterialResourceItems();
        }

        private void MaterialSearchTextBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            _materialSearchText = GetMaterialSearchText();
            RefreshMaterialResourceItems();
        }

        /// <summary>
        /// The search box shows a placeholder as real text. Focusing the box clears it, and losing
        /// focus with a blank box puts it back and resets the filter.
        /// </summary>
        private void MaterialSearchTextBox_OnGotFocus(object sender, RoutedEventArgs e)
        {
            if (MaterialSearchTextBox.Text == MaterialSearchPlaceholder)
            {
                MaterialSearchTextBox.Text = string.Empty;
            }
        }

        private void MaterialSearchTextBox_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(MaterialSearchTextBox.Text))
            {
                MaterialSearchTextBox.Text = MaterialSearchPlaceholder;
                _materialSearchText = string.Empty;
                RefreshMaterialResourceItems();
            }
        }

        /// <summary>
        /// Returns the trimmed search text, or an empty string when the box holds only the
        /// placeholder, so the placeholder is never used as a filter.
        /// </summary>
        private string GetMaterialSearchText()
        {
            var text = MaterialSearchTextBox.Text?.Trim() ?? string.Empty;
            return text == MaterialSearchPlaceholder ? string.Empty : text;
        }

        /// <summary>
        /// Opens a material's detail view. If resources were not yet loaded from the API, it loads
        /// them and swaps the clicked item for the loaded item with the same title. It keeps the
        /// clicked item when no title matches. Selection is then marked by title.
        /// </summary>
        private async void OpenMaterialResource_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.DataContext is not MaterialResourceItem material)
            {
                return;
            }

            if (!_materialResourcesLoadedFromApi)
            {
                await LoadMaterialResourcesFromApiAsync();
                material = _materialResources.FirstOrDefault(item => item.Title == material.Title) ?? material;
            }

            foreach (var item in _materialResources)
            {
                item.IsSelected = item.Title == material.Title;
            }

            MaterialResourceItemsControl.ItemsSource = null;
            MaterialResourceItemsControl.ItemsSource = _materialResources;

            _currentMaterialResource = material;
            MaterialListPanel.Visibility = Visibility.Collapsed;
            MaterialDetailPanel.Visibility = Visibility.Visible;
            MaterialDetailTitleText.Text = material.Title;
            MaterialDetailCategoryText.Text = material.CategoryName;
            MaterialFileItemsControl.ItemsSource = material.PreviewFiles;
            MaterialDetailScrollViewer.ScrollToTop();
        }

        private void BackToMaterialList_OnClick(object sender, RoutedEventArgs e)
        {
            if (BlockResultActionWhileGenerating())
            {
                return;
            }

            MaterialDetailPanel.Visibility = Visibility.Collapsed;
            MaterialListPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Leaving keyword extraction resets its workspace before switching the primary navigation
        /// back to Tools.
        /// </summary>
        private void BackToToolsFromKeywordExtract_OnClick(object sender, RoutedEventArgs e)
        {
            if (BlockResultActionWhileGenerating())
            {
                return;
            }

            ResetKeywordExtractWorkspace();
            SetActivePrimaryNav("Tools");
        }

        private void KeywordExtractInputTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateKeywordExtractInputState();
        }

        private void ClearKeywordExtract_OnClick(object sender, RoutedEventArgs e)
        {
            KeywordExtractInputTextBox.Clear();
            UpdateKeywordExtractInputState();
        }

        /// <summary>
        /// Extracts keywords from the trimmed input after the membership gate. An empty keyword
        /// list shows a message and returns, but the `finally` still hides the loading state and
        /// re-enables the button. Errors first go through the purchase routing, and only unhandled
        /// ones are shown as translated text.
        /// </summary>
        private async void StartKeywordExtract_OnClick(object sender, RoutedEventArgs e)
        {
            if (!EnsureVipForResultAction())
            {
                return;
            }

            var text = KeywordExtractInputTextBox.Text.Trim();
            if (!HasNonWhiteSpaceText(text))
            {
                MessageBox.Show("请输入文案。", "关键词提取");
                return;
            }

            try
            {
                StartKeywordExtractButton.IsEnabled = false;
                ShowKeywordExtractLoading("提取中...");
                var keywords = await _keywordExtractionService.ExtractKeywordsAsync(text);
                if (keywords.Count == 0)
                {
                    MessageBox.Show("未提取到关键词，请更换文案后重试。", "关键词提取");
                    return;
                }

                // Keywords are shown one per line on the shared tool result page, tagged with the
                // "KeywordExtract" source key.
                ShowToolResultPage("提取结果", string.Join(Environment.NewLine, keywords), "KeywordExtract");
            }
            catch (Exception ex)
            {
                if (!HandleVipOrOilPackageRequired(ex, "关键词提取"))
                {
                    MessageBox.Show(ToChineseKeywordError(FriendlyErrorText.From(ex)), "关键词提取");
                }
            }
            finally
            {
                HideKeywordExtractLoading();
                StartKeywordExtractButton.IsEnabled = true;
            }
        }

        private void BackToToolsFromVoiceToText_OnClick(object sender, RoutedEventArgs e)
        {
            if (BlockResultActionWhileGenerating())
            {
                return;
            }

            ResetVoiceToTextWorkspace();
            SetActivePrimaryNav("Tools");
        }

        /// <summary>
        /// Cancels any running conversion through its token source and hides the loading overlay
        /// before going back to Tools.
        /// </summary>
        private void BackToToolsFromFormatConvert_OnClick(object sender, RoutedEventArgs e)
        {
            if (BlockResultActionWhileGenerating())
            {
                return;
            }

            CancelCancellationTokenSource(_formatConvertCancellationTokenSource);
            HideFormatConvertLoading();
            SetActivePrimaryNav("Tools");
        }

        /// <summary>
        /// A null `_activeDocumentConvertScene` means video conversion mode. In that mode the
        /// dialog filters video extensions, and oversized files are rejected before selection.
        /// Otherwise the filter comes from the active document scene.
        /// </summary>
        private void SelectFormatConvertFile_OnClick(object sender, RoutedEventArgs e)
        {
            var isVideoConvert = _activeDocumentConvertScene == null;
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = isVideoConvert ? "选择视频文件" : "选择文档文件",
                Filter = isVideoConvert
                    ? "视频文件 (*.mp4;*.avi;*.flv;*.mov;*.mpeg;*.mpg)|*.mp4;*.avi;*.flv;*.mov;*.mpeg;*.mpg|所有文件 (*.*)|*.*"
                    : GetDocumentConvertFileFilter(_activeDocumentConvertScene)
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            if (isVideoConvert && FormatConversionService.IsVideoTooLarge(dialog.FileName))
            {
                MessageBox.Show("视频过大，不支持", FormatConvertTitleText.Text);
                return;
            }

            // A new selection clears the previous result URL and resets the panels to the "file
            // selected, not yet converted" state. The download button stays hidden until a new
            // result exists.
            _selectedFormatConvertFilePath = dialog.FileName;
            _formatConvertResultUrl = string.Empty;
            FormatConvertSelectedFileNameText.Text = Path.GetFileName(dialog.FileName);
            FormatConvertEmptyPanel.Visibility = Visibility.Collapsed;
            FormatConvertSelectedPanel.Visibility = Visibility.Visible;
            FormatConvertResultPanel.Visibility = Visibility.Collapsed;
            DownloadFormatConvertButton.Visibility = Visibility.Collapsed;
            StartFormatConvertButton.Visibility = Visibility.Visible;
            HideFormatConvertLoading();
        }

        /// <summary>
        /// Radio buttons carry the output format in their `Tag`. Only a string tag updates the
        /// selection; anything else leaves the previous format.
        /// </summary>
        private void VideoOutputFormat_OnChecked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton button && button.Tag is string format)
            {
                _selectedVideoOutputFormat = format;
            }
        }
    }

}
