using System.Collections.Concurrent;
using welvatia.Models;

namespace welvatia.Services;

public sealed class VipService
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    private static readonly ConcurrentDictionary<string, Task<IReadOnlyList<ProductData>>> ProductCache = new();

    public sealed record PaymentQrResult(string Content, bool IsSubscription, string OrderNo);

    private sealed record ProductData(string ProductId, string ProductName, string Title, string RealPrice, string? Duration, string IsSubscribe);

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

    public async Task<IReadOnlyList<VipProductItem>> GetProductsAsync(string productType)
    {
        var products = await LoadProductsAsync(productType);
        // New items on every call: the window marks selection and price on them and compares by reference.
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

    public async Task<VipCouponInfo?> GetCouponInfoAsync()
    {
        using var timeout = new CancellationTokenSource(RequestTimeout);
        var coupon = await ApiClient.PostAsync<VipCouponInfo>("api/vip/coupon", null, timeout.Token, PaymentError);
        return string.IsNullOrWhiteSpace(coupon?.Id) ? null : coupon;
    }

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
