/*
 * Code-behind for a WPF membership purchase window that lists VIP products, applies a new-user
 * coupon to one lifetime product, and shows an Alipay or WeChat payment QR code for the current
 * choice. On load it starts both product fetches together, syncs membership status, then loads the
 * coupon. Every change of tab, product, payment method or login ends in RefreshQrAsync, which uses
 * a static cache and a version counter so that only the newest request updates the UI. The mutable
 * UserSession is shared by all handlers: after each status query it is saved, and whenever it is
 * replaced it is copied into ApiContext. Two timers run: a midnight countdown, and for guests a
 * three-second status poll that prompts account binding. The window is sized to cover its owner.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using welvatia.Models;
using welvatia.Services;
using welvatia.Utils;

namespace welvatia;

public partial class VipWindow : Window
{
    /// <summary>
    /// Used for product lists, the coupon and payment QR creation; _userRightsService below is used
    /// for every membership status query.
    /// </summary>
    private readonly VipService _vipService = new();
    private readonly UserRightsService _userRightsService = new();
    /// <summary>
    /// Product lists for the 101 (VIP tab) and 103 (oil tab) types; selection and price updates
    /// walk both lists together.
    /// </summary>
    private readonly List<VipProductItem> _vipProducts = [];
    private readonly List<VipProductItem> _oilProducts = [];
    /// <summary>
    /// Drives UpdateCountdown; the countdown shows milliseconds, so it ticks ten times a second.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Polls a guest's membership status until it turns "1", then stops and prompts binding.
    /// </summary>
    private readonly DispatcherTimer _guestMembershipTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    private const string ProtocolUrl = "https://www.agreements.example/newapp/default/#/vipAgreement/xz?app=文书岛&abb=示例信息&c=示例信息科技有限公司&type=mix2&appid=YOUR_APP_ID";
    /// <summary>
    /// Not readonly: a login, the binding dialog, a saved session picked up by RefreshQrAsync, or
    /// PaymentFinished can replace it.
    /// </summary>
    private UserSession _userSession;
    /// <summary>
    /// Either "ALI_QR" or "WX_NATIVE"; it is part of the QR cache key and selects the prompt text.
    /// </summary>
    private string _payCode = "ALI_QR";
    private VipProductItem? _selectedProduct;
    /// <summary>
    /// Null until GetCouponInfoAsync succeeds, and reset to null if it fails; when null, no coupon
    /// is applied and no coupon UI is shown.
    /// </summary>
    private VipCouponInfo? _couponInfo;
    /// <summary>
    /// Increased at the start of each RefreshQrAsync; any run whose captured value no longer
    /// matches leaves the UI alone.
    /// </summary>
    private int _qrRefreshVersion;
    /// <summary>
    /// Stops a new tick from starting while an earlier async tick is still waiting on the server.
    /// </summary>
    private bool _isCheckingGuestMembership;
    /// <summary>
    /// Set once the binding prompt has shown, so neither the timer nor PaymentFinished shows it
    /// again.
    /// </summary>
    private bool _hasPromptedGuestBinding;
    private string _selectedType;
    /// <summary>
    /// Blocks a second status query from Close_OnClick while one is running; while it is set, a
    /// repeated click just closes.
    /// </summary>
    private bool _closeQueryPending;
    /// <summary>
    /// Set on Closed so that Close_OnClick can tell, after its await, that the window has already
    /// closed.
    /// </summary>
    private bool _isClosed;

    /// <summary>
    /// productType picks the starting tab; SetTab runs only when that list has loaded, and it turns
    /// a 103 request into 101 when the oil package cannot be shown.
    /// </summary>
    public VipWindow(UserSession userSession, string productType = "101")
    {
        InitializeComponent();
        _userSession = userSession;
        _selectedType = productType;
        // API calls read the user and sid from ApiContext, so it is set before any service call
        // runs from this window.
        ApiContext.SetUserId(_userSession.UserId);
        ApiContext.SetSid(_userSession.Sid);
        _timer.Tick += (_, _) => UpdateCountdown();
        _guestMembershipTimer.Tick += GuestMembershipTimer_OnTick;
        // Re-fitting on SourceInitialized, Loaded and Activated keeps the window over its owner if
        // the owner moved or resized.
        SourceInitialized += (_, _) => FitOwnerBounds();
        Loaded += VipWindow_Loaded;
        Activated += (_, _) => FitOwnerBounds();
        // Stopping both timers here ends the ticks after close; _isClosed lets pending async
        // handlers detect the close.
        Closed += (_, _) =>
        {
            _isClosed = true;
            _timer.Stop();
            _guestMembershipTimer.Stop();
        };
    }

    /// <summary>
    /// Order matters: the header and payment options are drawn from the local session first, then
    /// the server status, then products, then the coupon, because the coupon math needs
    /// _vipProducts.
    /// </summary>
    private async void VipWindow_Loaded(object sender, RoutedEventArgs e)
    {
        FitOwnerBounds();
        UpdateUserHeader();
        UpdateCountdown();
        _timer.Start();

        // Only guests who are not yet members are polled; a member already has status "1" and
        // needs no binding prompt.
        if (_userSession.IsGuest && _userSession.VipStatus != "1")
        {
            _guestMembershipTimer.Start();
        }

        UpdatePaymentOptions();
        await SyncVipStatusFromServerAsync();

        try
        {
            PayStatusTextBlock.Text = "正在加载套餐...";
            // Both requests start before either is awaited so they run together; the VIP list is
            // awaited first because the window cannot work without it.
            var vipTask = _vipService.GetProductsAsync("101");
            var oilTask = _vipService.GetProductsAsync("103");
            var products = await vipTask;
            _vipProducts.Clear();
            _vipProducts.AddRange(products);
            if (_selectedType == "101")
            {
                SetTab("101");
            }

            // A failed oil fetch is handled alone: the VIP tab still works, and the oil tab shows
            // an error only when it was requested.
            try
            {
                var oilProducts = await oilTask;
                _oilProducts.Clear();
                _oilProducts.AddRange(oilProducts);
                if (_selectedType == "103")
                {
                    SetTab("103");
                }
            }
            catch (Exception)
            {
                if (_selectedType == "103")
                {
                    SetTab("103");
                    PayStatusTextBlock.Text = "加油包加载失败，请稍后重试";
                }
            }
        }
        catch (Exception)
        {
            PayStatusTextBlock.Text = "会员套餐加载失败，请稍后重试";
            return;
        }

        try
        {
            var couponInfo = await _vipService.GetCouponInfoAsync();
            _couponInfo = couponInfo;
            UpdateUserHeader();
            UpdateCouponDisplay();
            UpdateProductPrices();
            PayPriceTextBlock.Text = FormatPrice(GetPayPrice());
            // SetTab already started a QR request without the coupon; once the coupon applies, the
            // couponId changes and a new QR is needed. The version counter discards the older one.
            if (IsCouponApplied())
            {
                _ = RefreshQrAsync();
            }
        }
        catch
        {
            _couponInfo = null;
            UpdateUserHeader();
            UpdateCouponDisplay();
            UpdateProductPrices();
            PayPriceTextBlock.Text = FormatPrice(GetPayPrice());
        }
    }

    /// <summary>
    /// Refreshes the session from the server and redraws every price element. When no one is logged
    /// in it returns before the try, so the finally redraw does not run.
    /// </summary>
    private async Task SyncVipStatusFromServerAsync()
    {
        if (!_userSession.IsLoggedIn)
        {
            return;
        }

        try
        {
            var status = await _userRightsService.RefreshUserRightStatusAsync();
            // A blank status keeps the local session as it is; the return still passes through the
            // finally redraw.
            if (string.IsNullOrWhiteSpace(status.VipStatus))
            {
                return;
            }

            _userSession.VipStatus = status.VipStatus;
            _userSession.VipEndTime = status.VipEndTime;
            _userSession.Save();
        }
        catch
        {
        }
        finally
        {
            UpdateUserHeader();
            UpdateCouponDisplay();
            UpdateProductPrices();
            // With no product selected, GetPayPrice would return 0, so the price text is left as
            // it was.
            if (_selectedProduct != null)
            {
                PayPriceTextBlock.Text = FormatPrice(GetPayPrice());
            }
        }
    }

    /// <summary>
    /// A DispatcherTimer keeps ticking while this async handler awaits, so the two flags and the
    /// IsGuest test guard against overlap and repeat prompts.
    /// </summary>
    private async void GuestMembershipTimer_OnTick(object sender, EventArgs e)
    {
        if (_isCheckingGuestMembership || _hasPromptedGuestBinding || !_userSession.IsGuest)
        {
            return;
        }

        try
        {
            _isCheckingGuestMembership = true;
            var status = await _userRightsService.RefreshUserRightStatusAsync();
            // Returning from inside the try still runs the finally, so the in-progress flag is
            // always cleared.
            if (status.VipStatus != "1")
            {
                return;
            }

            // The flag is set and the timer stopped before the modal MessageBox, so no tick can
            // queue a second prompt while it is open.
            _hasPromptedGuestBinding = true;
            _guestMembershipTimer.Stop();
            _userSession.VipStatus = status.VipStatus;
            _userSession.VipEndTime = status.VipEndTime;
            _userSession.Save();
            UpdateUserHeader();

            MessageBox.Show(this, "会员权益已到账，请绑定手机号或微信账号以保存会员权益。", "绑定账号");
            ShowAccountBindingDialog();
        }
        catch
        {
        }
        finally
        {
            _isCheckingGuestMembership = false;
        }
    }

    /// <summary>
    /// ShowDialog blocks until the login window closes. A successful login replaces the session and
    /// ApiContext, resyncs status and rebuilds the QR, since the user id is part of the QR cache
    /// key.
    /// </summary>
    private async void ShowAccountBindingDialog()
    {
        var login = new LoginWindow(true)
        {
            Owner = this
        };

        if (login.ShowDialog() != true || login.LoginSession == null)
        {
            return;
        }

        _userSession = login.LoginSession;
        ApiContext.SetUserId(_userSession.UserId);
        ApiContext.SetSid(_userSession.Sid);
        UpdateUserHeader();
        await SyncVipStatusFromServerAsync();
        _ = RefreshQrAsync();
    }

    /// <summary>
    /// Switches the product list, tab colours and underline, selects the first product (null for an
    /// empty list) and starts a QR refresh. While CanShowOilPackage is false, 103 becomes 101.
    /// </summary>
    private void SetTab(string type)
    {
        if (type == "103" && !CanShowOilPackage())
        {
            type = "101";
        }

        _selectedType = type;
        var products = type == "103" ? _oilProducts : _vipProducts;
        ProductItemsControl.ItemsSource = products;
        // Active tab text is red with an underline; the other is grey with no underline.
        VipTabButton.Foreground = type == "101" ? Brush("#F23728") : Brush("#666666");
        OilTabButton.Foreground = type == "103" ? Brush("#F23728") : Brush("#666666");
        VipTabLine.Visibility = type == "101" ? Visibility.Visible : Visibility.Collapsed;
        OilTabLine.Visibility = type == "103" ? Visibility.Visible : Visibility.Collapsed;
        _selectedProduct = products.FirstOrDefault();
        UpdateProductSelection();
        _ = RefreshQrAsync();
    }

    /// <summary>
    /// Payment options go first, because a subscription product can force _payCode to Alipay before
    /// the price and coupon display are drawn.
    /// </summary>
    private void UpdateProductSelection()
    {
        UpdatePaymentOptions();
        foreach (var item in _vipProducts.Concat(_oilProducts))
        {
            // Uses reference equality, so only the exact selected instance is marked, even if
            // another item holds the same data.
            item.IsSelected = ReferenceEquals(item, _selectedProduct);
        }

        UpdateProductPrices();
        PayPriceTextBlock.Text = FormatPrice(GetPayPrice());
        UpdateCouponDisplay();
    }

    /// <summary>
    /// Display prices are the plain RealPrice in both lists; the coupon discount shows only in the
    /// pay price and the coupon strip.
    /// </summary>
    private void UpdateProductPrices()
    {
        foreach (var item in _vipProducts.Concat(_oilProducts))
        {
            item.SetDisplayPrice(FormatPrice(ParsePrice(item.RealPrice)));
        }
    }

    /// <summary>
    /// Builds the QR for the current user, method, product and coupon. After every await and before
    /// every UI write it compares the captured version with _qrRefreshVersion, so a quick series of
    /// clicks shows only the last result.
    /// </summary>
    private async Task RefreshQrAsync()
    {
        var version = Interlocked.Increment(ref _qrRefreshVersion);

        // A saved logged-in session replaces the in-memory one and ApiContext before the user
        // check, so the cache key and order use that user.
        var savedSession = UserSession.Load();
        if (savedSession.IsLoggedIn)
        {
            _userSession = savedSession;
            ApiContext.SetUserId(savedSession.UserId);
            ApiContext.SetSid(savedSession.Sid);
        }

        // With no user id in the session or in ApiContext, a static placeholder image and a login
        // prompt are shown instead of an order.
        if (_userSession.UserId <= 0 && ApiContext.UserId <= 0)
        {
            if (version != _qrRefreshVersion)
            {
                return;
            }

            QrImage.Source = new BitmapImage(new Uri("Assets/Images/Vip/ercode.png", UriKind.Relative));
            PayStatusTextBlock.Text = "请先登录后再扫码支付";
            return;
        }

        var product = _selectedProduct;
        if (product == null)
        {
            if (version != _qrRefreshVersion)
            {
                return;
            }

            QrImage.Source = null;
            PayStatusTextBlock.Text = "暂无可购买套餐";
            return;
        }

        // A coupon id is sent only when IsCouponApplied holds; otherwise it is empty, and the QR
        // and cache entry are full price.
        var couponId = IsCouponApplied() ? _couponInfo?.Id ?? string.Empty : string.Empty;
        var payCode = _payCode;
        // The static cache is shared by every VipWindow in the process; a key looks like
        // "42:ALI_QR:P1:" when no coupon applies, so each coupon/no-coupon pair has its own QR.
        var cacheKey = $"{ApiContext.UserId}:{payCode}:{product.ProductId}:{couponId}";
        if (QrContentCache.TryGetValue(cacheKey, out var cachedPaymentQr))
        {
            if (version != _qrRefreshVersion)
            {
                return;
            }

            QrImage.Source = QrCodeImageFactory.Create(cachedPaymentQr.Content);
            PayStatusTextBlock.Text = GetPaymentQrPrompt(payCode, cachedPaymentQr.IsSubscription);
            return;
        }

        try
        {
            QrImage.Source = null;
            PayStatusTextBlock.Text = "正在生成支付二维码...";
            var qrContent = string.Empty;
            VipService.PaymentQrResult? paymentQr = null;
            Exception? lastTransientError = null;
            // Up to eight attempts, retrying only duplicate-order errors or a missing QR. Delays
            // are 400 + 300 × attempt ms (400, 700 … 2200), about 9.1 seconds in all, and attempt
            // 7 rethrows to the catches below.
            for (var attempt = 0; attempt < 8; attempt++)
            {
                try
                {
                    paymentQr = await _vipService.CreatePaymentQrAsync(product, payCode, couponId);
                    qrContent = paymentQr.Content;
                    break;
                }
                catch (Exception ex) when ((ex is VipPaymentException paymentException && IsDuplicatePaymentOrder(paymentException)) || (ex is InvalidOperationException && ex.Message.Contains("未返回二维码", StringComparison.Ordinal)))
                {
                    lastTransientError = ex;
                    if (attempt == 7)
                    {
                        throw;
                    }

                    await Task.Delay(400 + attempt * 300);
                    // A newer refresh started during the delay, so this one stops without placing
                    // another order.
                    if (version != _qrRefreshVersion)
                    {
                        return;
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(qrContent))
            {
                throw lastTransientError ?? new InvalidOperationException("支付接口未返回二维码内容。");
            }

            // The cache is written before the version check, so a superseded request still fills
            // the cache for a later refresh with the same key.
            QrContentCache[cacheKey] = paymentQr!;

            if (version != _qrRefreshVersion)
            {
                return;
            }

            QrImage.Source = QrCodeImageFactory.Create(qrContent);
            PayStatusTextBlock.Text = GetPaymentQrPrompt(payCode, paymentQr!.IsSubscription);
        }
        catch (VipPaymentException ex) when (IsDuplicatePaymentOrder(ex))
        {
            if (version != _qrRefreshVersion)
            {
                return;
            }

            if (QrContentCache.TryGetValue(cacheKey, out var existingPaymentQr))
            {
                QrImage.Source = QrCodeImageFactory.Create(existingPaymentQr.Content);
                PayStatusTextBlock.Text = GetPaymentQrPrompt(payCode, existingPaymentQr.IsSubscription);
                return;
            }

            QrImage.Source = null;
            PayStatusTextBlock.Text = "已有支付订单，接口未返回旧二维码，请完成原订单或稍后重试";
        }
        catch (VipPaymentException ex) when (ex.Message.Contains("订阅参数无效", StringComparison.Ordinal))
        {
            if (version != _qrRefreshVersion)
            {
                return;
            }

            QrImage.Source = null;
            PayStatusTextBlock.Text = "支付宝自动订阅暂不可用，请选择微信支付或其他会员套餐";
        }
        catch (Exception ex)
        {
            if (version != _qrRefreshVersion)
            {
                return;
            }

            QrImage.Source = null;
            // A server message asking for login is mapped to the same prompt as the missing-user
            // case above.
            if (ex.Message.Contains("请登录后再下单", StringComparison.Ordinal))
            {
                PayStatusTextBlock.Text = "请先登录后再扫码支付";
                return;
            }

            PayStatusTextBlock.Text = "二维码生成失败，请稍后重试";
        }
    }

    /// <summary>
    /// Any code other than "ALI_QR" is treated as WeChat; only Alipay has a separate subscription
    /// prompt.
    /// </summary>
    private static string GetPaymentQrPrompt(string payCode, bool isSubscription)
    {
        if (payCode != "ALI_QR")
        {
            return "请使用微信扫码支付";
        }

        return isSubscription ? "请使用支付宝扫码开通自动订阅" : "请使用支付宝扫码支付";
    }

    private static readonly Dictionary<string, VipService.PaymentQrResult> QrContentCache = [];

    /// <summary>
    /// Duplicate orders are recognised only by these two substrings in the exception message, with
    /// ordinal matching.
    /// </summary>
    private static bool IsDuplicatePaymentOrder(VipPaymentException exception)
    {
        return exception.Message.Contains("重复下单", StringComparison.Ordinal)
               || exception.Message.Contains("已有支付订单", StringComparison.Ordinal);
    }

    private void UpdateUserHeader()
    {
        UserNameTextBlock.Text = GetUserName();
        VipInfoTextBlock.Text = GetVipInfoText();
        UserAvatarBrush.ImageSource = CreateAvatar(_userSession.UserImage);
        UpdateOilVisibility();
        // The coupon banner replaces the description image only for a non-member whose session has
        // ShowCoupon "1" and who has a loaded coupon.
        var show = _userSession.VipStatus != "1" && _couponInfo != null && _userSession.ShowCoupon == "1";
        HeaderCouponPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        HeaderDescImage.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        if (show && _couponInfo != null)
        {
            ChargeActivityTextBlock.Text = "新人限时优惠" + FormatPrice(_couponInfo.Amount) + "元";
        }
    }

    /// <summary>
    /// The strip is always priced on the first lifetime product, or the first VIP product if none
    /// matches, but shown only while the coupon is applied. Example: a 198 price with a 30 coupon
    /// shows 198, 168 and 30.
    /// </summary>
    private void UpdateCouponDisplay()
    {
        if (_couponInfo == null || _vipProducts.Count == 0)
        {
            CouponStrip.Visibility = Visibility.Collapsed;
            return;
        }

        var lifetimeProduct = _vipProducts.FirstOrDefault(IsLifetimeProduct) ?? _vipProducts[0];
        var original = ParsePrice(lifetimeProduct.RealPrice);
        // Clamped at zero, so a coupon larger than the price shows 0 rather than a negative
        // amount.
        var payable = Math.Max(0, original - _couponInfo.Amount);
        OriginalPriceTextBlock.Text = FormatPrice(original);
        CouponPriceTextBlock.Text = FormatPrice(payable);
        CouponValueTextBlock.Text = FormatPrice(_couponInfo.Amount);
        CouponNumTextBlock.Text = FormatPrice(_couponInfo.Amount);
        CouponStrip.Visibility = IsCouponApplied() ? Visibility.Visible : Visibility.Collapsed;
    }


        /// <summary>
        /// The end time is recomputed on each tick, so the timer keeps counting to local midnight
        /// every day; for example, at 23:59:58.250 it shows 00:00:01.750.
        /// </summary>
        private void UpdateCountdown()
        {
            var expireTime = DateTime.Now.Date.AddDays(1); // 明天零点
            TimeSpan remainTime = expireTime - DateTime.Now;
    
            // 防止负数（如果已经过期）
            if (remainTime < TimeSpan.Zero)
                remainTime = TimeSpan.Zero;
    
            // 格式化倒计时（HH:mm:ss.fff）
            string countdownText = $"{remainTime.Hours:00}:{remainTime.Minutes:00}:{remainTime.Seconds:00}.{remainTime.Milliseconds:000}";
    
            CouponCountdownTextBlock.Text = countdownText;
            CountdownInlineTextBlock.Text = countdownText;
        }

    /// <summary>
    /// The coupon applies only on the 101 tab and only when the selected item is the exact first
    /// lifetime product; the member and ShowCoupon tests repeat those in IsProductCouponEligible.
    /// </summary>
    private bool IsCouponApplied()
    {
        return _couponInfo != null
               && _userSession.VipStatus != "1"
               && _userSession.ShowCoupon == "1"
               && _selectedType == "101"
               && _selectedProduct != null
               && IsProductCouponEligible(_selectedProduct);
    }

    private bool IsProductCouponEligible(VipProductItem product)
    {
        return _couponInfo != null
               && _userSession.VipStatus != "1"
               && _userSession.ShowCoupon == "1"
               && _vipProducts.Count > 0
               && ReferenceEquals(product, _vipProducts.FirstOrDefault(IsLifetimeProduct));
    }

    /// <summary>
    /// A product counts as lifetime by its trimmed Duration equal to "36500" or by any of the
    /// listed words in its lowercased name and title together.
    /// </summary>
    private static bool IsLifetimeProduct(VipProductItem product)
    {
        var duration = product.Duration?.Trim() ?? string.Empty;
        var title = $"{product.ProductName} {product.Title}".ToLowerInvariant();
        return duration == "36500"
               || title.Contains("终身")
               || title.Contains("永久")
               || title.Contains("life")
               || title.Contains("forever");
    }

    /// <summary>
    /// Returns the RealPrice of the selected product, less the coupon when it applies, but never
    /// below zero: 198 with a 30 coupon gives 168; 20 with a 30 coupon gives 0.
    /// </summary>
    private decimal GetPayPrice()
    {
        if (_selectedProduct == null)
        {
            return 0;
        }

        var price = ParsePrice(_selectedProduct.RealPrice);
        if (!IsCouponApplied() || _couponInfo == null)
        {
            return price;
        }

        return Math.Max(0, price - _couponInfo.Amount);
    }

    /// <summary>
    /// Any status query result is written to the freshly loaded saved session; a guest who is now a
    /// member is shown the binding prompt first. The window then closes with DialogResult true,
    /// even if the query failed.
    /// </summary>
    private async void PaymentFinished_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var status = await _userRightsService.RefreshUserRightStatusAsync();
            if (!string.IsNullOrWhiteSpace(status.VipStatus))
            {
                _userSession = UserSession.Load();
                _userSession.VipStatus = status.VipStatus;
                _userSession.VipEndTime = status.VipEndTime;
                _userSession.Save();

                if (_userSession.IsGuest && status.VipStatus == "1")
                {
                    _hasPromptedGuestBinding = true;
                    _guestMembershipTimer.Stop();
                    UpdateUserHeader();
                    MessageBox.Show(this, "会员权益已到账，请绑定手机号或微信账号以保存会员权益。", "绑定账号");
                    // The binding dialog is modal, so it has finished before the window closes;
                    // only its later status sync and QR refresh run after that.
                    ShowAccountBindingDialog();
                }
            }
        }
        catch
        {
        }

        DialogResult = true;
        Close();
    }

    /// <summary>
    /// A non-member who has a coupon and has not been offered it yet (ShowCoupon not "1") is not
    /// closed at once: after a status query, the coupon panel is shown instead. All other cases
    /// just close.
    /// </summary>
    private async void Close_OnClick(object sender, RoutedEventArgs e)
    {
        if (_closeQueryPending || _userSession.VipStatus == "1" || _userSession.ShowCoupon == "1" || _couponInfo == null)
        {
            Close();
            return;
        }

        _closeQueryPending = true;
        try
        {
            UserRightStatusResult? status = null;
            try
            {
                status = await _userRightsService.RefreshUserRightStatusAsync();
            }
            catch
            {
            }

            // The window may have closed while the query ran, and nothing more should be written
            // to it.
            if (_isClosed)
            {
                return;
            }

            // If the status is unknown, the window closes rather than offering a coupon on stale
            // data.
            if (status == null || string.IsNullOrWhiteSpace(status.VipStatus))
            {
                Close();
                return;
            }

            _userSession.VipStatus = status.VipStatus;
            _userSession.VipEndTime = status.VipEndTime;
            _userSession.Save();

            if (_userSession.VipStatus == "1")
            {
                Close();
                return;
            }

            // Saving ShowCoupon "1" makes the next close skip this offer, and it also turns on
            // coupon eligibility and the header banner.
            _userSession.ShowCoupon = "1";
            _userSession.Save();
            VipMainPanel.Visibility = Visibility.Collapsed;
            CouponPanel.Visibility = Visibility.Visible;
            UpdateUserHeader();
            UpdateCouponDisplay();
            UpdateProductPrices();
        }
        finally
        {
            _closeQueryPending = false;
        }
    }

    private void CloseCoupon_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Marking the event handled stops the click from also reaching handlers further up the tree.
    /// </summary>
    private void VipRightsImage_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        VipRightsComparePanel.Visibility = Visibility.Visible;
        e.Handled = true;
    }

    /// <summary>
    /// Clicking the backdrop hides the panel; VipRightsCompareContent below marks its own clicks
    /// handled so that clicks inside the content do not close it.
    /// </summary>
    private void VipRightsComparePanel_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        VipRightsComparePanel.Visibility = Visibility.Collapsed;
    }

    private void VipRightsCompareContent_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    private void CloseVipRightsCompare_OnClick(object sender, RoutedEventArgs e)
    {
        VipRightsComparePanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// SetTab selects the first product and starts one refresh; selecting the lifetime product then
    /// starts another, and the version counter drops the first.
    /// </summary>
    private void UseCoupon_OnClick(object sender, RoutedEventArgs e)
    {
        CouponPanel.Visibility = Visibility.Collapsed;
        VipMainPanel.Visibility = Visibility.Visible;
        SetTab("101");
        var product = _vipProducts.FirstOrDefault(IsLifetimeProduct);
        if (product != null)
        {
            _selectedProduct = product;
            UpdateProductSelection();
            _ = RefreshQrAsync();
        }
    }

    private void VipTab_OnClick(object sender, RoutedEventArgs e)
    {
        SetTab("101");
    }

    private void OilTab_OnClick(object sender, RoutedEventArgs e)
    {
        if (!CanShowOilPackage())
        {
            SetTab("101");
            return;
        }

        SetTab("103");
    }

    /// <summary>
    /// The product is taken from the DataContext of the clicked element; clicks from elements
    /// without a VipProductItem are ignored.
    /// </summary>
    private void Product_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not VipProductItem product)
        {
            return;
        }

        _selectedProduct = product;
        UpdateProductSelection();
        _ = RefreshQrAsync();
    }

    /// <summary>
    /// The WeChat option is hidden for subscription products, so a click that arrives while the
    /// panel is hidden is ignored.
    /// </summary>
    private void WechatPay_OnClick(object sender, RoutedEventArgs e)
    {
        if (WechatPayPanel.Visibility != Visibility.Visible)
        {
            return;
        }

        _payCode = "WX_NATIVE";
        UpdatePayWayImages();
        _ = RefreshQrAsync();
    }

    private void AliPay_OnClick(object sender, RoutedEventArgs e)
    {
        _payCode = "ALI_QR";
        UpdatePayWayImages();
        _ = RefreshQrAsync();
    }

    /// <summary>
    /// A user who is not logged in is offered a login owned by this window's owner; the QR is
    /// refreshed in any case, so a cancelled login shows the login prompt again.
    /// </summary>
    private async void QrImage_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!_userSession.IsLoggedIn)
        {
            var login = new LoginWindow(false)
            {
                Owner = Owner
            };

            if (login.ShowDialog() == true && login.LoginSession != null)
            {
                _userSession = login.LoginSession;
                ApiContext.SetUserId(_userSession.UserId);
                ApiContext.SetSid(_userSession.Sid);
                UpdateUserHeader();
                await SyncVipStatusFromServerAsync();
            }
        }

        _ = RefreshQrAsync();
    }

    /// <summary>
    /// Shell execution opens the agreement address with the system's default handler; failures are
    /// reported through FriendlyErrorText.
    /// </summary>
    private void ShowProtocol_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = ProtocolUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show("打开协议失败：" + FriendlyErrorText.From(ex), "会员充值服务权益");
        }
    }

    private void UpdatePayWayImages()
    {
        WechatSelectedImage.Source = new BitmapImage(new Uri(_payCode == "WX_NATIVE" ? "Assets/Images/Vip/selected.png" : "Assets/Images/Vip/unSelect.png", UriKind.Relative));
        AliSelectedImage.Source = new BitmapImage(new Uri(_payCode == "ALI_QR" ? "Assets/Images/Vip/selected.png" : "Assets/Images/Vip/unSelect.png", UriKind.Relative));
    }

    /// <summary>
    /// Products with IsSubscribe "1" hide WeChat and switch _payCode back to Alipay; with no
    /// selection, the null test differs from "1", so WeChat stays available.
    /// </summary>
    private void UpdatePaymentOptions()
    {
        var canUseWechat = _selectedProduct?.IsSubscribe != "1";
        WechatPayPanel.Visibility = canUseWechat ? Visibility.Visible : Visibility.Collapsed;
        if (!canUseWechat && _payCode == "WX_NATIVE")
        {
            _payCode = "ALI_QR";
        }

        UpdatePayWayImages();
    }

    /// <summary>
    /// A guest with an id is always named by id, ahead of any stored name or phone number.
    /// </summary>
    private string GetUserName()
    {
        if (_userSession.IsGuest && _userSession.UserId > 0)
        {
            return $"用户{_userSession.UserId}";
        }

        if (!string.IsNullOrWhiteSpace(_userSession.UserName))
        {
            return _userSession.UserName!;
        }

        if (!string.IsNullOrWhiteSpace(_userSession.Telephone))
        {
            return _userSession.Telephone!;
        }

        return _userSession.IsLoggedIn ? $"用户{_userSession.UserId}" : "您尚未登录";
    }

    /// <summary>
    /// Reads the year from an end time like "2099-12-31 23:59:59" and shows "2099-12-31"; a year
    /// after 2100 shows the lifetime text, and an unparsable year shows the raw date part.
    /// </summary>
    private string GetVipInfoText()
    {
        if (!_userSession.IsLoggedIn || _userSession.VipStatus != "1")
        {
            return "您还不是会员哦！";
        }

        var endTime = _userSession.VipEndTime?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(endTime))
        {
            return "会员日期：";
        }

        var datePart = endTime.Split(' ')[0];
        var yearText = datePart.Split('-')[0];
        if (!int.TryParse(yearText, out var year) || year <= 2100)
        {
            return "会员日期：" + datePart;
        }

        return "会员日期：终身会员";
    }

    /// <summary>
    /// An absolute value (web or pack URI) is used as is, anything else as a relative URI; a blank
    /// value or a failure while creating the image falls back to the bundled default avatar.
    /// </summary>
    private static BitmapImage CreateAvatar(string? userImage)
    {
        try
        {
            var value = string.IsNullOrWhiteSpace(userImage) ? "pack://application:,,,/Assets/Home/avatar.png" : userImage;
            var kind = Uri.TryCreate(value, UriKind.Absolute, out _) ? UriKind.Absolute : UriKind.Relative;
            return new BitmapImage(new Uri(value, kind));
        }
        catch
        {
            return new BitmapImage(new Uri("pack://application:,,,/Assets/Home/avatar.png"));
        }
    }

    /// <summary>
    /// Sequential layout with four ints in Win32 RECT order, so GetWindowRect can fill it directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly struct NativeRect
    {
        public readonly int Left;
        public readonly int Top;
        public readonly int Right;
        public readonly int Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect rect);

    /// <summary>
    /// GetWindowRect returns device pixels that include the owner's frame; TransformFromDevice
    /// converts them to WPF units for high-DPI screens. Width and height never go below the owner's
    /// ActualWidth and ActualHeight.
    /// </summary>
    private void FitOwnerBounds()
    {
        if (Owner == null)
        {
            return;
        }

        var ownerHandle = new WindowInteropHelper(Owner).Handle;
        var source = PresentationSource.FromVisual(Owner);
        if (ownerHandle != IntPtr.Zero && source?.CompositionTarget != null && GetWindowRect(ownerHandle, out var rect))
        {
            var transform = source.CompositionTarget.TransformFromDevice;
            var topLeft = transform.Transform(new Point(rect.Left, rect.Top));
            var bottomRight = transform.Transform(new Point(rect.Right, rect.Bottom));
            Left = topLeft.X;
            Top = topLeft.Y;
            Width = Math.Max(Owner.ActualWidth, bottomRight.X - topLeft.X);
            Height = Math.Max(Owner.ActualHeight, bottomRight.Y - topLeft.Y);
            return;
        }

        // Fallback when the owner has no handle or visual source yet; a zero ActualWidth or
        // ActualHeight, as before layout, falls back to the declared size.
        Left = Owner.Left;
        Top = Owner.Top;
        Width = Owner.ActualWidth > 0 ? Owner.ActualWidth : Owner.Width;
        Height = Owner.ActualHeight > 0 ? Owner.ActualHeight : Owner.Height;
    }

    private bool CanShowOilPackage()
    {
        return false;
    }

    private void UpdateOilVisibility()
    {
        OilTabPanel.Visibility = CanShowOilPackage() ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Parsing uses the current culture; null or unparsable text gives 0, which then shows as a
    /// price of 0.
    /// </summary>
    private static decimal ParsePrice(string? value)
    {
        return decimal.TryParse(value, out var amount) ? amount : 0;
    }

    /// <summary>
    /// Whole values print with no decimals (30 → "30"); other values print with at most two (12.50
    /// → "12.5", 29.999 → "30").
    /// </summary>
    private static string FormatPrice(decimal value)
    {
        return value % 1 == 0 ? value.ToString("0") : value.ToString("0.##");
    }

    /// <summary>
    /// Takes a colour string such as "#F23728" and returns a new brush on each call.
    /// </summary>
    private static SolidColorBrush Brush(string value)
    {
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
    }
}
