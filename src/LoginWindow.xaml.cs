/*
 * Runs a modal sign-in dialog with three ways in: a WeChat QR page hosted in an embedded WebView2,
 * an app-scan QR code that is polled every four seconds, and phone login by SMS code. Selecting a
 * tab or clicking a mode button starts the matching flow, and each QR flow is paired with a
 * three-minute timer that stops polling and shows an expired mask. Every successful path ends in
 * CompleteLogin, which writes the user id and sid into ApiContext, fills and saves the persisted
 * UserSession, exposes it as LoginSession and closes with DialogResult true. The window also sizes
 * itself over its owner when it initializes, activates and loads.
 */
using System.Linq;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using welvatia.Services;

namespace welvatia;

public partial class LoginWindow : Window
{
    private readonly LoginService _loginService = new();
    private readonly System.Windows.Threading.DispatcherTimer _weChatPollTimer = new();
    private readonly System.Windows.Threading.DispatcherTimer _appScanPollTimer = new();
    private readonly System.Windows.Threading.DispatcherTimer _weChatExpireTimer = new();
    private readonly System.Windows.Threading.DispatcherTimer _appScanExpireTimer = new();
    /// <summary>
    /// Holds the value returned by SendAuthCodeAsync; SMS login is refused until the typed code
    /// equals it, so an empty value means no code has been sent yet.
    /// </summary>
    private string _smsCode = string.Empty;
    private bool _weChatOAuthInitialized;
    /// <summary>
    /// Set while a WeChat OAuth code is being exchanged so further redirects are ignored; it is
    /// cleared on failure and each time a new QR page is loaded.
    /// </summary>
    private bool _weChatOAuthCompleting;
    /// <summary>
    /// Identifies the app-scan QR currently being polled; empty means none is active, which makes
    /// selecting the app-scan tab fetch a new one.
    /// </summary>
    private string _appScanSceneId = string.Empty;
    private string _weChatTicket = string.Empty;
    private string _weChatSceneId = string.Empty;

    /// <summary>
    /// With isGuestBinding the app-scan mode is hidden and the window is retitled to ask the user
    /// to bind an account.
    /// </summary>
    public LoginWindow(bool isGuestBinding = false)
    {
        InitializeComponent();
        if (isGuestBinding)
        {
            LoginTitleText.Text = "请绑定账号";
            Title = "请绑定账号";
            AppScanLoginModeButton.Visibility = Visibility.Collapsed;
            AppScanLoginTab.Visibility = Visibility.Collapsed;
        }
        _weChatPollTimer.Interval = TimeSpan.FromSeconds(4);
        _weChatPollTimer.Tick += WeChatPollTimer_OnTick;
        _appScanPollTimer.Interval = TimeSpan.FromSeconds(4);
        _appScanPollTimer.Tick += AppScanPollTimer_OnTick;
        _appScanExpireTimer.Interval = TimeSpan.FromMinutes(3);
        _appScanExpireTimer.Tick += (_, _) =>
        {
            _appScanPollTimer.Stop();
            AppScanExpiredMask.Visibility = Visibility.Visible;
            StatusTextBlock.Text = "扫码二维码已过期";
        };
        _weChatExpireTimer.Interval = TimeSpan.FromMinutes(3);
        _weChatExpireTimer.Tick += (_, _) =>
        {
            _weChatPollTimer.Stop();
            WeChatExpiredMask.Visibility = Visibility.Visible;
            StatusTextBlock.Text = "微信二维码已过期";
        };
        // Owner geometry is re-applied on each activation so the dialog follows an owner that has
        // moved or resized.
        SourceInitialized += (_, _) => FitOwnerBounds();
        Activated += (_, _) => FitOwnerBounds();
        // IsLoaded is already true here, so if this assignment changes the selection, the
        // selection handler starts the WeChat flow.
        Loaded += (_, _) =>
        {
            FitOwnerBounds();
            LoginTabControl.SelectedItem = WeChatLoginTab;
            StatusTextBlock.Text = string.Empty;
            UpdateLoginModeButtons();
        };
        // Stopping every timer on close keeps ticks from calling the service or touching controls
        // afterwards.
        Closed += (_, _) =>
        {
            _weChatPollTimer.Stop();
            _appScanPollTimer.Stop();
            _weChatExpireTimer.Stop();
            _appScanExpireTimer.Stop();
        };
    }

    /// <summary>
    /// Stays null until CompleteLogin runs, so callers should read it only after ShowDialog
    /// returned true.
    /// </summary>
    public welvatia.Services.UserSession? LoginSession { get; private set; }

    /// <summary>
    /// Prefers the owner's native rectangle, which is in device pixels, and converts it to WPF
    /// units with TransformFromDevice; at 150% scaling a 0,0–1920,1080 rectangle becomes
    /// 0,0–1280,720. Math.Max keeps the size at least the owner's ActualWidth and ActualHeight.
    /// Without a handle, a composition target or a successful GetWindowRect, it copies the owner's
    /// Left, Top and size instead.
    /// </summary>
    private void FitOwnerBounds()
    {
        if (Owner == null)
        {
            return;
        }

        var ownerHandle = new WindowInteropHelper(Owner).Handle;
        var ownerSource = PresentationSource.FromVisual(Owner);
        if (ownerHandle != IntPtr.Zero && ownerSource?.CompositionTarget != null && GetWindowRect(ownerHandle, out var nativeRect))
        {
            var transform = ownerSource.CompositionTarget.TransformFromDevice;
            var topLeft = transform.Transform(new Point(nativeRect.Left, nativeRect.Top));
            var bottomRight = transform.Transform(new Point(nativeRect.Right, nativeRect.Bottom));
            Left = topLeft.X;
            Top = topLeft.Y;
            Width = Math.Max(Owner.ActualWidth, bottomRight.X - topLeft.X);
            Height = Math.Max(Owner.ActualHeight, bottomRight.Y - topLeft.Y);
            return;
        }

        Left = Owner.Left;
        Top = Owner.Top;
        Width = Owner.ActualWidth > 0 ? Owner.ActualWidth : Owner.Width;
        Height = Owner.ActualHeight > 0 ? Owner.ActualHeight : Owner.Height;
    }

    /// <summary>
    /// Returns false on failure, which sends FitOwnerBounds to its fallback.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect rect);

    /// <summary>
    /// Fields must stay in Win32 RECT order (left, top, right, bottom, each 32-bit), and sequential
    /// layout keeps that order when marshaling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly struct NativeRect
    {
        public readonly int Left;
        public readonly int Top;
        public readonly int Right;
        public readonly int Bottom;
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private async void RefreshWeChatQr_OnClick(object sender, RoutedEventArgs e)
    {
        await StartWeChatOAuthAsync();
    }

    private async void RefreshAppScanQr_OnClick(object sender, RoutedEventArgs e)
    {
        await RefreshAppScanQrAsync();
    }

    /// <summary>
    /// Reloads the WeChat QR even when its tab was already selected.
    /// </summary>
    private async void WeChatLoginModeButton_OnClick(object sender, RoutedEventArgs e)
    {
        LoginTabControl.SelectedItem = WeChatLoginTab;
        await StartWeChatOAuthAsync();
    }

    /// <summary>
    /// A click while the app-scan tab is showing forces a new QR; otherwise switching the tab lets
    /// the selection handler fetch one only if none is active.
    /// </summary>
    private async void AppScanLoginModeButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (LoginTabControl.SelectedItem == AppScanLoginTab)
        {
            await RefreshAppScanQrAsync();
            return;
        }

        LoginTabControl.SelectedItem = AppScanLoginTab;
    }

    private void PhoneLoginModeButton_OnClick(object sender, RoutedEventArgs e)
    {
        LoginTabControl.SelectedItem = PhoneLoginTab;
        StatusTextBlock.Visibility = Visibility.Visible;
        PhoneNumberTextBox.Focus();
    }

    private async void SendSmsCodeButton_OnClick(object sender, RoutedEventArgs e)
    {
        var phone = PhoneNumberTextBox.Text.Trim();
        // Only the length is checked, so any 11-character input passes.
        if (phone.Length != 11)
        {
            MessageBox.Show("请输入正确的手机号。", "手机号登录");
            return;
        }

        try
        {
            StatusTextBlock.Text = "验证码发送中...";
            // The button stays disabled until RunSmsCountdownAsync finishes, or is re-enabled
            // below if sending fails.
            SendSmsCodeButton.IsEnabled = false;
            _smsCode = await _loginService.SendAuthCodeAsync(phone);
            StatusTextBlock.Text = "验证码已发送";
            // The countdown is not awaited, so the handler returns while the button label keeps
            // updating.
            _ = RunSmsCountdownAsync();
        }
        catch (Exception ex)
        {
            SendSmsCodeButton.IsEnabled = true;
            StatusTextBlock.Text = string.Empty;
            MessageBox.Show(welvatia.Utils.FriendlyErrorText.From(ex), "手机号登录");
        }
    }

    private async void SmsLoginButton_OnClick(object sender, RoutedEventArgs e)
    {
        var phone = PhoneNumberTextBox.Text.Trim();
        var code = SmsCodeTextBox.Text.Trim();
        if (phone.Length != 11)
        {
            MessageBox.Show("请输入正确的手机号。", "手机号登录");
            return;
        }

        if (string.IsNullOrWhiteSpace(_smsCode) || code != _smsCode)
        {
            MessageBox.Show("请输入正确的验证码。", "手机号登录");
            return;
        }

        try
        {
            SmsLoginButton.IsEnabled = false;
            StatusTextBlock.Text = "登录中...";
            var result = await _loginService.LoginBySmsAsync(phone, code);
            // The with-expression replaces UserName and Telephone with the typed phone;
            // CompleteLogin still swaps UserName for the user id on guest accounts.
            CompleteLogin(result with { UserName = phone, Telephone = phone });
        }
        catch (Exception ex)
        {
            MessageBox.Show(welvatia.Utils.FriendlyErrorText.From(ex), "手机号登录");
        }
        finally
        {
            SmsLoginButton.IsEnabled = true;
            StatusTextBlock.Text = string.Empty;
        }
    }

    private async void LoginTabControl_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes before Loaded, such as those raised during InitializeComponent, are
        // ignored so no flow starts early.
        if (!IsLoaded || LoginTabControl.SelectedItem is not TabItem tab)
        {
            return;
        }

        // Leaving the WeChat tab stops its expiry, so the expired mask is not raised while the
        // page is hidden.
        if (tab != WeChatLoginTab)
        {
            _weChatExpireTimer.Stop();
        }

        // Dispatches on the header text, so a header renamed in the markup would stop its flow
        // from starting here.
        switch (tab.Header?.ToString())
        {
            case "微信登录":
                await StartWeChatOAuthAsync();
                break;
            // Returning to the app-scan tab keeps a QR that is still active and its polling.
            case "APP扫码登录" when string.IsNullOrWhiteSpace(_appScanSceneId):
                await RefreshAppScanQrAsync();
                break;
            // Cancels app-scan polling and clears the scene id so the next visit to that tab
            // fetches a new QR.
            case "手机号登录":
                StatusTextBlock.Visibility = Visibility.Visible;
                _appScanPollTimer.Stop();
                _appScanExpireTimer.Stop();
                _appScanSceneId = string.Empty;
                StatusTextBlock.Text = string.Empty;
                break;
        }
        UpdateLoginModeButtons();
    }

    /// <summary>
    /// The WebView2 core is created once per window, in a temp user data folder named with a new
    /// GUID, so each window starts with an empty browser profile. If creation fails, the runtime
    /// download prompt is shown and the flag stays false, so the next call tries again.
    /// </summary>
    private async Task StartWeChatOAuthAsync()
    {
        try
        {
            StatusTextBlock.Visibility = Visibility.Collapsed;
            WeChatExpiredMask.Visibility = Visibility.Collapsed;
            _weChatExpireTimer.Stop();
            // Cleared so a redirect from the freshly loaded QR page is handled.
            _weChatOAuthCompleting = false;
            if (!_weChatOAuthInitialized)
            {
                var userDataFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "welvatia-wechat-" + Guid.NewGuid().ToString("N"));
                try
                {
                    var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                    await WeChatOAuthWebView.EnsureCoreWebView2Async(environment);
                }
                catch (Exception)
                {
                    welvatia.Utils.WebView2RuntimeHelper.PromptDownload();
                    return;
                }
                WeChatOAuthWebView.CoreWebView2.NavigationStarting += WeChatOAuthWebView_OnNavigationStarting;
                _weChatOAuthInitialized = true;
            }
            // Builds the WeChat QR-connect URL with a new random state per load; href carries an
            // inline stylesheet as a data URL for the hosted page.
            var url = "https://open.weixin.qq.com/connect/qrconnect?appid=" + Uri.EscapeDataString("YOUR_WECHAT_APP_ID") +
                      "&redirect_uri=" + Uri.EscapeDataString("https://www.docwriter.example/") +
                      $"&response_type=code&scope=snsapi_login&state={Guid.NewGuid():N}" +
                      "&login_type=jssdk&href=" + Uri.EscapeDataString("data:text/css;base64,LmltcG93ZXJCb3ggLnFyY29kZSB7d2lkdGg6IDIwMHB4O2hlaWdodDoyMDBweH0NCi5pbXBvd2VyQm94IC5pbmZvIHt3aWR0aDogMjAwcHh9DQouaW1wb3dlckJveCAuc3RhdHVzX2ljb24ge2Rpc3BsYXk6IG5vbmV9DQouaW1wb3dlckJveCAuc3RhdHVzIHt0ZXh0LWFsaWduOiBjZW50ZXJ9DQouaW1wb3dlckJveCAudGl0bGUge2Rpc3BsYXk6IG5vbmV9") +
                      "#wechat_redirect";
            WeChatOAuthWebView.CoreWebView2.Navigate(url);
            // Restarting the expiry here gives each loaded QR a full three minutes.
            _weChatExpireTimer.Start();
            StatusTextBlock.Text = "等待微信扫码";
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = string.Empty;
            MessageBox.Show(welvatia.Utils.FriendlyErrorText.From(ex), "微信登录");
        }
    }

    /// <summary>
    /// Waits for a navigation to the redirect host that carries a code query value, then cancels
    /// that navigation and exchanges the code for a session. Only the host is compared,
    /// case-insensitively.
    /// </summary>
    private async void WeChatOAuthWebView_OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (_weChatOAuthCompleting || !Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
        {
            return;
        }

        var redirect = new Uri("https://www.docwriter.example/");
        if (!string.Equals(uri.Host, redirect.Host, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        var code = GetQueryValue(uri.Query, "code");
        if (string.IsNullOrWhiteSpace(code))
        {
            return;
        }

        // Cancel is set before the first await, because the navigation decision is taken when the
        // handler returns to the WebView at that await.
        e.Cancel = true;
        _weChatOAuthCompleting = true;
        try
        {
            var result = await _loginService.LoginByWeChatOAuthCodeAsync(code);
            CompleteLogin(result);
        }
        catch (Exception ex)
        {
            // Cleared so a later redirect can try the exchange again.
            _weChatOAuthCompleting = false;
            MessageBox.Show(welvatia.Utils.FriendlyErrorText.From(ex), "微信登录");
        }
    }

    /// <summary>
    /// Returns the first matching value, or empty when the name is absent; a pair without '=' is
    /// skipped. Example: for "?state=ab&amp;code=x%2By+z" and "code", the raw value "x%2By+z" has
    /// '+' turned into a space first and is then unescaped to "x+y z".
    /// </summary>
    private static string GetQueryValue(string query, string name)
    {
        return query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Split('=', 2))
            .Where(x => x.Length == 2 && x[0] == name)
            .Select(x => Uri.UnescapeDataString(x[1].Replace('+', ' ')))
            .FirstOrDefault() ?? string.Empty;
    }

    private async void WeChatPollTimer_OnTick(object? sender, EventArgs e)
    {
        var result = await _loginService.QueryWeChatQrLoginAsync(_weChatSceneId);
        if (result == null)
        {
            return;
        }

        CompleteLogin(result);
    }

    /// <summary>
    /// Both timers stop before the request so the previous scene is not polled while the id
    /// changes.
    /// </summary>
    private async Task RefreshAppScanQrAsync()
    {
        try
        {
            StatusTextBlock.Text = "获取扫码二维码...";
            AppScanExpiredMask.Visibility = Visibility.Collapsed;
            _appScanPollTimer.Stop();
            _appScanExpireTimer.Stop();
            var qr = await _loginService.CreateAppScanQrAsync();
            _appScanSceneId = qr.SceneId;
            if (string.IsNullOrWhiteSpace(_appScanSceneId) || string.IsNullOrWhiteSpace(qr.CodeUrl))
            {
                throw new InvalidOperationException("APP扫码登录接口未返回二维码。");
            }
            // Data-URL images are decoded as they are; any other value is encoded into a new QR
            // image.
            AppScanQrImage.Source = qr.CodeUrl.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)
                ? welvatia.Utils.QrCodeImageFactory.FromDataUrl(qr.CodeUrl)
                : welvatia.Utils.QrCodeImageFactory.Create(qr.CodeUrl);
            // Polling and the three-minute expiry start together, only once a QR is on screen.
            _appScanPollTimer.Start();
            _appScanExpireTimer.Start();
            StatusTextBlock.Text = "等待扫码登录";
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = string.Empty;
            MessageBox.Show(welvatia.Utils.FriendlyErrorText.From(ex), "扫码登录");
        }
    }

    /// <summary>
    /// A null result means the code has not been confirmed yet, so the timer keeps ticking; any
    /// exception ends polling for this QR until it is refreshed.
    /// </summary>
    private async void AppScanPollTimer_OnTick(object? sender, EventArgs e)
    {
        try
        {
            var result = await _loginService.QueryAppScanLoginAsync(_appScanSceneId);
            if (result == null)
            {
                return;
            }
            CompleteLogin(result);
        }
        catch (Exception ex)
        {
            _appScanPollTimer.Stop();
            _appScanExpireTimer.Stop();
            StatusTextBlock.Text = string.Empty;
            MessageBox.Show(welvatia.Utils.FriendlyErrorText.From(ex), "扫码登录");
        }
    }

    private void UpdateLoginModeButtons()
    {
        var selectedItem = LoginTabControl.SelectedItem;
        SetLoginModeButtonState(WeChatLoginModeButton, selectedItem == WeChatLoginTab);
        SetLoginModeButtonState(AppScanLoginModeButton, selectedItem == AppScanLoginTab);
        SetLoginModeButtonState(PhoneLoginModeButton, selectedItem == PhoneLoginTab);
    }

    /// <summary>
    /// The selected mode gets the accent colour and semi-bold weight; the others get grey and
    /// normal weight.
    /// </summary>
    private static void SetLoginModeButtonState(Button button, bool isSelected)
    {
        button.FontWeight = isSelected ? FontWeights.SemiBold : FontWeights.Normal;
        button.Foreground = Brush(isSelected ? "#F23728" : "#55657F");
    }

    /// <summary>
    /// Creates a new brush on each call; ConvertFromString throws on a malformed colour string.
    /// </summary>
    private static SolidColorBrush Brush(string color)
    {
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }

    /// <summary>
    /// Loads the stored session first, so fields not set here keep their saved values, and
    /// VipStatus is overwritten only when the result carries one. A GuestId above zero marks a
    /// guest, whose UserName becomes the numeric id: UserId 1024 with GuestId 7 gives UserName
    /// "1024" and IsGuest true. ApiContext is updated before the session is saved and the dialog
    /// closes.
    /// </summary>
    private void CompleteLogin(welvatia.Services.LoginSuccessResult result)
    {
        _appScanPollTimer.Stop();
        _appScanExpireTimer.Stop();
        welvatia.Services.ApiContext.SetUserId(result.UserId);
        welvatia.Services.ApiContext.SetSid(result.Sid);
        LoginSession = welvatia.Services.UserSession.Load();
        LoginSession.UserId = result.UserId;
        LoginSession.Sid = result.Sid;
        LoginSession.UserName = result.GuestId > 0 ? result.UserId.ToString() : result.UserName;
        LoginSession.Telephone = result.Telephone;
        LoginSession.UserImage = result.UserImage;
        if (!string.IsNullOrWhiteSpace(result.VipStatus))
        {
            LoginSession.VipStatus = result.VipStatus;
        }
        LoginSession.IsGuest = result.GuestId > 0;
        LoginSession.GuestId = result.GuestId;
        LoginSession.LoggedOut = false;
        LoginSession.Save();
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Counts from 60 down to 1 at one-second steps, about a minute in all, then restores the label
    /// and re-enables sending.
    /// </summary>
    private async Task RunSmsCountdownAsync()
    {
        for (var i = 60; i > 0; i--)
        {
            SendSmsCodeButton.Content = $"重新获取({i}s)";
            await Task.Delay(1000);
        }
        SendSmsCodeButton.Content = "获取验证码";
        SendSmsCodeButton.IsEnabled = true;
    }
}
