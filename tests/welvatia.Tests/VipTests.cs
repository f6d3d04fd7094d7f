/*
 * Tests VipService and UserRightsService against the stub server: product lists, coupons, payment
 * QR orders, VIP status and points records. SignIn sets the ambient user id and sid in ApiContext.
 * Each test uses its own fixed id, so orders, coupons and VIP flags kept on the server do not leak
 * between tests. The __test/vip endpoint lets a test set a user's VIP status directly.
 */
using System.Net.Http.Json;
using welvatia.Services;
using Xunit;

namespace welvatia.Tests;

public class VipTests
{
    private static void SignIn(long userId)
    {
        ApiContext.SetUserId(userId);
        // The sid is built from the id, so each user gets a distinct, non-empty sid.
        ApiContext.SetSid("sid-" + userId);
    }

    [Fact]
    public async Task ProductsAreHandedOutAsFreshItemsOnEveryCall()
    {
        var service = new VipService();
        // Static preload; the calls that follow must still return new item instances each time.
        await VipService.PreloadProductsAsync();
        var first = await service.GetProductsAsync("101");
        var second = await service.GetProductsAsync("101");

        Assert.NotEmpty(first);
        // The payment test picks the product with Duration 36500 using Single, so exactly one such
        // product must exist.
        Assert.Contains(first, product => product.Duration == "36500" && product.RealPrice.Length > 0);
        Assert.Contains(first, product => product.IsSubscribe == "1");
        Assert.Equal(first.Select(product => product.ProductId), second.Select(product => product.ProductId));
        // Equal ids show the same catalogue, and NotSame on each pair shows the items are new
        // objects.
        Assert.All(first.Zip(second), pair => Assert.NotSame(pair.First, pair.Second));

        first[0].IsSelected = true;
        Assert.False(second[0].IsSelected);
    }

    [Fact]
    public async Task PaymentQrIsMadeForASignedInUserAndShowsAsAPendingOrder()
    {
        SignIn(5_000_001);
        var service = new VipService();
        var products = await service.GetProductsAsync("101");
        var lifetime = products.Single(product => product.Duration == "36500");
        // The coupon is fetched while the user is not yet VIP; once VIP, no coupon is offered (see
        // VipStatusStaysUnpaidUntilTheTestSetsIt).
        var coupon = await service.GetCouponInfoAsync();
        Assert.NotNull(coupon);

        var qr = await service.CreatePaymentQrAsync(lifetime, "WX_NATIVE", coupon.Id);

        Assert.Contains(qr.OrderNo, qr.Content);
        Assert.False(qr.IsSubscription);
        // Single also requires that this user had no earlier orders, which holds only while id
        // 5,000,001 is used by this test alone.
        var record = Assert.Single(await new UserRightsService().GetConsumptionRecordsAsync());
        Assert.Equal(qr.OrderNo, record.OrderNo);
        Assert.Equal("待支付金额", record.StatusText);
        // The fee is the real price minus the coupon: for example, RealPrice "199" with a coupon
        // of 20 gives "¥ 179".
        Assert.Equal("¥ " + (decimal.Parse(lifetime.RealPrice) - coupon.Amount), record.FeeText);
    }

    [Fact]
    public async Task OrderWithoutAUserIsRefusedWithTheServersMessage()
    {
        SignIn(5_000_002);
        // Products are fetched while signed in, then the id is switched to 0, so only the order
        // request is made without a user.
        var product = (await new VipService().GetProductsAsync("101"))[0];
        SignIn(0);

        var error = await Assert.ThrowsAsync<VipPaymentException>(
            () => new VipService().CreatePaymentQrAsync(product, "ALI_QR", string.Empty));

        Assert.Contains("请登录后再下单", error.Message);
        // Code is a string; any value other than "0" counts as a failure.
        Assert.NotEqual("0", error.Code);
    }

    [Fact]
    public async Task VipStatusStaysUnpaidUntilTheTestSetsIt()
    {
        SignIn(5_000_003);
        var rights = new UserRightsService();
        // A new user starts with VipStatus "0".
        Assert.Equal("0", (await rights.RefreshUserRightStatusAsync()).VipStatus);

        var response = await StubFixture.Http.PostAsJsonAsync(StubFixture.BaseUrl + "__test/vip",
            new { userId = 5_000_003, vipStatus = "1", vipEndTime = "2199-01-01 00:00:00" });
        response.EnsureSuccessStatusCode();

        // This depends on UserRightStatusResult comparing by value: status and end time together.
        Assert.Equal(new UserRightStatusResult("1", "2199-01-01 00:00:00"), await rights.RefreshUserRightStatusAsync());
        Assert.Null(await new VipService().GetCouponInfoAsync());
    }

    [Fact]
    public async Task PointsAndBothRecordListsAreRead()
    {
        SignIn(5_000_004);
        var rights = new UserRightsService();

        var points = await rights.GetUserRightAsync();
        // "add" and "expend" select the two record lists.
        var added = await rights.GetUserRightRecordsAsync("add");
        var spent = await rights.GetUserRightRecordsAsync("expend");

        var record = Assert.Single(added);
        // The single add record holds all of the user's points, so its Points string must parse to
        // TotalPoints.
        Assert.Equal(points.TotalPoints, int.Parse(record.Points));
        Assert.False(string.IsNullOrEmpty(record.Time));
        Assert.Empty(spent);
        Assert.Empty(await rights.GetConsumptionRecordsAsync());
    }
}
