using System.Collections.Concurrent;
using welvatia.Models;

namespace welvatia.Services;

/// <summary>
/// Billing calls of the VIP window: the plan lists, the new-user coupon and the payment QR of an
/// order. Server errors are thrown as <see cref="VipPaymentException"/> with the server's message.
/// </summary>
public sealed class VipService
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Loaded (or in-flight) plan lists per product type, shared by every window of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<IReadOnlyList<ProductData>>> ProductCache = new();

    public sealed record PaymentQrResult(string Content, bool IsSubscription, string OrderNo);

    private sealed record ProductData(string ProductId, string ProductName, string Title, string RealPrice, string? Duration, string IsSubscribe);

    /// <summary>
    /// Loads both plan lists in the background at startup; errors are swallowed.
    /// </summary>
    public static async Task PreloadProductsAsync()
    {
        try
        {
            await Task.WhenAll(LoadProductsAsync("101"), LoadProductsAsync("103"));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Plans of a type ("101" membership, "103" oil package). The list is cached, but every call hands
    /// out new items, because the window marks selection and price on them and compares by reference.
    /// </summary>
    public async Task<IReadOnlyList<VipProductItem>> GetProductsAsync(string productType)
    {
        var products = await LoadProductsAsync(productType);
        return products.Select(product => new VipProductItem
        {
            ProductId = product.ProductId ?? string.Empty,
            ProductName = product.ProductName ?? string.Empty,
            Title = product.Title ?? string.Empty,
            RealPrice = product.RealPrice ?? string.Empty,
            Duration = product.Duration,
            IsSubscribe = product.IsSubscribe ?? string.Empty
        }).ToList();
    }

    /// <summary>
    /// The new-user coupon, or null when the server offers none.
    /// </summary>
    public async Task<VipCouponInfo?> GetCouponInfoAsync()
    {
        using var timeout = new CancellationTokenSource(RequestTimeout);
        var coupon = await ApiClient.PostAsync<VipCouponInfo>("api/vip/coupon", null, timeout.Token, PaymentError);
        return string.IsNullOrWhiteSpace(coupon?.Id) ? null : coupon;
    }

    /// <summary>
    /// Places an order and returns the payment URL to show as a QR. <paramref name="payCode"/>
    /// is "ALI_QR" or "WX_NATIVE"; <paramref name="couponId"/> is empty when no coupon applies.
    /// </summary>
    public async Task<PaymentQrResult> CreatePaymentQrAsync(VipProductItem product, string payCode, string couponId)
    {
        using var timeout = new CancellationTokenSource(RequestTimeout);
        var data = await ApiClient.PostAsync("api/vip/pay-qr", new { productId = product.ProductId, payCode, couponId = couponId ?? string.Empty }, timeout.Token, PaymentError);
        var content = ApiClient.ReadString(data, "content");
        if (string.IsNullOrWhiteSpace(content))
        {
            throw new InvalidOperationException("支付接口未返回二维码。");
        }

        return new PaymentQrResult(
            content,
            ApiClient.ReadString(data, "isSubscription") is "true" or "1",
            ApiClient.ReadString(data, "orderNo"));
    }

    /// <summary>
    /// A failed load is dropped from the cache, so the next call asks the server again.
    /// </summary>
    private static async Task<IReadOnlyList<ProductData>> LoadProductsAsync(string productType)
    {
        var task = ProductCache.GetOrAdd(productType, FetchProductsAsync);
        try
        {
            return await task;
        }
        catch
        {
            ProductCache.TryRemove(new KeyValuePair<string, Task<IReadOnlyList<ProductData>>>(productType, task));
            throw;
        }
    }

    private static async Task<IReadOnlyList<ProductData>> FetchProductsAsync(string productType)
    {
        using var timeout = new CancellationTokenSource(RequestTimeout);
        var data = await ApiClient.PostAsync<ApiList<ProductData>>("api/vip/products", new { type = productType }, timeout.Token, PaymentError);
        return data?.List ?? [];
    }

    private static Exception PaymentError(int code, string businessCode, string message) =>
        new VipPaymentException(code.ToString(), message);
}
