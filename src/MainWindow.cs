/*
 * Keeps the main window's account views in step with the user-rights service. VIP refreshes copy
 * status and end time into the shared _userSession, save it, and redraw through ApplyUserSession.
 * A first switch to VIP on a guest session can open the guest binding prompt. The points and
 * consumption loaders show a placeholder first, then fill item controls on success, or reset the
 * view and show a message box on failure. The remaining helpers derive tab colours, the display
 * name, the VIP caption and the avatar image from the session.
 */
using welvatia.Models;
using welvatia.Services;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using UserSession = welvatia.Services.UserSession;

namespace welvatia

{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.17763.0")]
    public partial class MainWindow : Window
    {
        /// <summary>
        /// While true, a new VIP upgrade does not call EnsureGuestVipBinding again, so the binding
        /// prompt is not stacked.
        /// </summary>
        private bool _guestBindingPromptShowing;

        /// <summary>
        /// An empty or whitespace VipStatus in the result leaves the session untouched. Failures
        /// are swallowed unless showErrors is true, in which case they reach the caller.
        /// </summary>
        private async Task RefreshVipStatusAsync(bool showErrors)
        {
            if (!_userSession.IsLoggedIn)
            {
                return;
            }

            try
            {
                // Captured before the refresh so that a change from non-VIP to "1" can be detected
                // below.
                var previousVipStatus = _userSession.VipStatus;
                var result = await _userRightsService.RefreshUserRightStatusAsync();
                if (!string.IsNullOrWhiteSpace(result.VipStatus))
                {
                    _userSession.VipStatus = result.VipStatus;
                    _userSession.VipEndTime = result.VipEndTime;
                    _userSession.Save();
                    ApplyUserSession();

                    // Prompts only on a transition for a guest session: a previous status of "0",
                    // a new status of "1" and a GuestId of 5 prompts, while a previous status of
                    // "1" does not.
                    if (result.VipStatus == "1" &&
                        previousVipStatus != "1" &&
                        _userSession.GuestId > 0 &&
                        !_guestBindingPromptShowing)
                    {
                        EnsureGuestVipBinding();
                    }
                }
            }
            catch
            {
                if (showErrors)
                {
                    // A bare throw rethrows the original exception with its stack trace intact.
                    throw;
                }
            }
        }

        /// <summary>
        /// Blocking counterpart of RefreshVipStatusAsync. Task.Run starts the async call on the
        /// thread pool, so its continuations do not need the blocked caller's synchronization
        /// context. Unlike the async version, it neither redraws the session nor prompts for
        /// binding, and it swallows every failure.
        /// </summary>
        private void SyncUserRightStatus()
        {
            if (!_userSession.IsLoggedIn)
            {
                return;
            }

            try
            {
                var result = Task.Run(() => _userRightsService.RefreshUserRightStatusAsync()).GetAwaiter().GetResult();

                if (string.IsNullOrWhiteSpace(result.VipStatus))
                {
                    return;
                }

                _userSession.VipStatus = result.VipStatus;
                _userSession.VipEndTime = result.VipEndTime;
                _userSession.Save();
            }
            catch
            {
            }
        }

        private async Task LoadUserPointsAsync()
        {
            // The lists are cleared and the add tab is selected, so a reopened view never shows
            // the previous load's records.
            TotalPointsTextBlock.Text = "加载中";
            MonthPointsTextBlock.Text = "加载中";
            OilPointsTextBlock.Text = "加载中";
            AddPointRecordsItemsControl.ItemsSource = null;
            ConsumePointRecordsItemsControl.ItemsSource = null;
            SetPointRecordTab(showAddRecords: true);

            try
            {
                var result = await _userRightsService.GetUserRightAsync();
                TotalPointsTextBlock.Text = $"{result.TotalPoints}积分";
                MonthPointsTextBlock.Text = $"{result.MonthPoints}积分";
                OilPointsTextBlock.Text = $"{result.OilPoints}积分";

                // Both requests start before the await, so they run concurrently. Task.WhenAll
                // throws if either fails, which leaves the totals at "0积分" and both lists empty.
                var addRecordsTask = _userRightsService.GetUserRightRecordsAsync("add");
                var consumeRecordsTask = _userRightsService.GetUserRightRecordsAsync("expend");
                await Task.WhenAll(addRecordsTask, consumeRecordsTask);

                // Reading .Result here does not block, because Task.WhenAll has already completed
                // both tasks.
                AddPointRecordsItemsControl.ItemsSource = ToDisplayRecords(addRecordsTask.Result);
                ConsumePointRecordsItemsControl.ItemsSource = ToDisplayRecords(consumeRecordsTask.Result);
            }
            catch (Exception ex)
            {
                TotalPointsTextBlock.Text = "0积分";
                MonthPointsTextBlock.Text = "0积分";
                OilPointsTextBlock.Text = "0积分";
                System.Windows.MessageBox.Show(Utils.FriendlyErrorText.From(ex), "我的积分");
            }
        }

        /// <summary>
        /// Returns a non-empty list unchanged. Otherwise it returns a single row carrying the
        /// no-data text, so the list shows a message instead of appearing blank.
        /// </summary>
        private static IReadOnlyList<UserRightRecordItem> ToDisplayRecords(IReadOnlyList<UserRightRecordItem> records)
        {
            if (records.Count > 0)
            {
                return records;
            }

            return
            [
                new UserRightRecordItem(string.Empty, "暂无任何数据~", string.Empty)
            ];
        }

        private async Task LoadConsumptionRecordsAsync()
        {
            // Each path below ends with exactly one of the scroll viewer and the empty-text block
            // visible.
            ConsumptionRecordsItemsControl.ItemsSource = null;
            ConsumptionRecordsScrollViewer.Visibility = Visibility.Collapsed;
            ConsumptionRecordsEmptyTextBlock.Text = "加载中";
            ConsumptionRecordsEmptyTextBlock.Visibility = Visibility.Visible;

            try
            {
                var records = await _userRightsService.GetConsumptionRecordsAsync();
                if (records.Count == 0)
                {
                    ConsumptionRecordsEmptyTextBlock.Text = "暂无消费记录";
                    ConsumptionRecordsEmptyTextBlock.Visibility = Visibility.Visible;
                    ConsumptionRecordsScrollViewer.Visibility = Visibility.Collapsed;
                    return;
                }

                ConsumptionRecordsItemsControl.ItemsSource = records;
                ConsumptionRecordsEmptyTextBlock.Visibility = Visibility.Collapsed;
                ConsumptionRecordsScrollViewer.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                ConsumptionRecordsEmptyTextBlock.Text = "暂无消费记录";
                ConsumptionRecordsEmptyTextBlock.Visibility = Visibility.Visible;
                ConsumptionRecordsScrollViewer.Visibility = Visibility.Collapsed;
                System.Windows.MessageBox.Show(Utils.FriendlyErrorText.From(ex), "消费记录");
            }
        }

        /// <summary>
        /// Moves the underline indicator 96 units right when the expend tab is selected, and
        /// colours the selected tab #6C63FF and the other #333333.
        /// </summary>
        private void SetPointRecordTab(bool showAddRecords)
        {
            AddPointRecordsPanel.Visibility = showAddRecords ? Visibility.Visible : Visibility.Collapsed;
            ConsumePointRecordsPanel.Visibility = showAddRecords ? Visibility.Collapsed : Visibility.Visible;
            AddRecordIndicator.Margin = showAddRecords
                ? new Thickness(0, -7, 0, 8)
                : new Thickness(96, -7, 0, 8);
            AddRecordTabButton.Foreground = showAddRecords
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6C63FF"))
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#333333"));
            ConsumeRecordTabButton.Foreground = showAddRecords
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#333333"))
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6C63FF"));
        }

        /// <summary>
        /// An active tab gets a light background and red text, and an inactive one gets a
        /// transparent background and grey-blue text.
        /// </summary>
        private static void SetUserDialogTabState(Button button, bool isActive)
        {
            button.Background = isActive
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EAF0FD"))
                : Brushes.Transparent;
            button.Foreground = isActive
                ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E45A4B"))
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3F506B"));
        }

        /// <summary>
        /// Precedence is the numeric id for guest sessions, then a real user name, then the
        /// telephone, then "用户". For example, UserId 42 with GuestId 3 gives "42". UserId 42 with
        /// the name "用户42" and no guest id is treated as a placeholder and falls through to the
        /// telephone.
        /// </summary>
        private string GetUserDisplayName()
        {
            if (_userSession.UserId > 0 &&
                (_userSession.GuestId > 0 || string.Equals(_userSession.UserName?.Trim(), "游客", StringComparison.OrdinalIgnoreCase)))
            {
                return _userSession.UserId.ToString();
            }

            if (!string.IsNullOrWhiteSpace(_userSession.UserName) &&
                !IsGuestPlaceholderName(_userSession.UserName, _userSession.UserId) &&
                !string.Equals(_userSession.UserName.Trim(), "游客", StringComparison.OrdinalIgnoreCase))
            {
                return _userSession.UserName;
            }

            if (!string.IsNullOrWhiteSpace(_userSession.Telephone))
            {
                return _userSession.Telephone;
            }

            return "用户";
        }

        /// <summary>
        /// True only for a positive userId whose trimmed name equals "用户" followed by that id, or
        /// equals "游客". A null name never matches.
        /// </summary>
        private static bool IsGuestPlaceholderName(string? userName, long userId)
        {
            var normalized = userName?.Trim();
            return userId > 0 &&
                   (string.Equals(normalized, $"用户{userId}", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(normalized, "游客", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A non-VIP session gets the upsell text, and a VIP session gets the date part of
        /// VipEndTime, which is the text before the first space.
        /// </summary>
        private string GetVipInfoText()
        {
            if (_userSession.VipStatus != "1")
            {
                return "您还不是VIP会员，充值会员享特权";
            }

            var text = _userSession.VipEndTime?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text))
            {
                // A VIP session without an end time shows the label with no date after it.
                return "会员日期：";
            }

            var datePart = text.Split(' ')[0];
            // A year above 2100 means a lifetime membership. For example, an end time whose text
            // before the first '-' parses as 2199 yields "终身会员". An unparsable year falls through
            // and shows the raw date part.
            if (int.TryParse(datePart.Split('-')[0], out var year) && year > 2100)
            {
                return "会员日期：终身会员";
            }

            return $"会员日期：{datePart}";
        }

        /// <summary>
        /// An empty value falls back to the bundled default avatar. A string that parses as an
        /// absolute URI is used as is, and any other string is treated as relative. Any exception
        /// while building the Uri or the image also returns the default.
        /// </summary>
        private static BitmapImage CreateUserAvatarImage(string? userImage)
        {
            try
            {
                var value = string.IsNullOrWhiteSpace(userImage) ? "pack://application:,,,/Assets/Home/avatar.png" : userImage;
                var kind = Uri.TryCreate(value, UriKind.Absolute, out _) ? UriKind.Absolute : UriKind.Relative;
                return new BitmapImage(new Uri(value, kind));
            }
            catch
            {
                return new BitmapImage(new Uri("pack://application:,,,/Assets/Home/avatar.png", UriKind.Absolute));
            }
        }
    }
}
