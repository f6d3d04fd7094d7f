// Stand-in for the backend's billing and user rights; nothing is ever paid.
using System.Collections.Concurrent;
using System.Globalization;

namespace welvatia.Stub;

public static class BillingEndpoints
{
    private const decimal CouponAmount = 50;
    private const int SignUpPoints = 100;
    private const int VipMonthPoints = 300;

    private sealed record Product(string ProductId, string ProductName, string Title, string RealPrice, string Duration, string IsSubscribe);

    private sealed record Order(string Time, string Name, string Fee, string OrderNo, string Status);

    private sealed record PointRecord(string Time, string Name, string Points);

    private static readonly Dictionary<string, Product[]> Products = new()
    {
        ["101"] =
        [
            new("vip-month", "连续包月", "自动续费，可随时取消", "29", "31", "1"),
            new("vip-year", "年度会员", "365天畅享全部功能", "98", "365", "0"),
            new("vip-life", "终身会员", "一次开通，永久使用", "198", "36500", "0")
        ],
        ["103"] = [new("oil-500", "加油包", "500积分", "19.9", "0", "0")]
    };

    public static void MapBillingEndpoints(this WebApplication app, StubState state)
    {
        var orders = new ConcurrentDictionary<long, List<Order>>();
        var points = new ConcurrentDictionary<long, List<PointRecord>>();
        var orderCount = 0;
        static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        List<PointRecord> PointsOf(long userId) =>
            points.GetOrAdd(userId, _ => [new PointRecord(Now(), "新用户注册赠送", "+" + SignUpPoints)]);
        (string VipStatus, string VipEndTime) VipOf(long userId) =>
            state.Vip.TryGetValue(userId, out var vip) ? vip : ("0", string.Empty);

        app.MapPost("/api/vip/products", async (HttpRequest request) =>
        {
            var type = (await StubServer.BodyAsync(request)).Str("type");
            return Products.TryGetValue(type, out var list) ? StubServer.Ok(new { list }) : StubServer.Fail(400, "商品类型无效");
        });

        app.MapPost("/api/vip/coupon", (HttpRequest request) =>
        {
            var userId = request.UserId();
            return StubServer.Ok(userId <= 0 || state.IsVip(userId) ? null : new { id = "new-user-" + userId, amount = CouponAmount });
        });

        app.MapPost("/api/vip/pay-qr", async (HttpRequest request) =>
        {
            var userId = request.UserId();
            if (userId <= 0)
            {
                return StubServer.Fail(401, "请登录后再下单");
            }

            var body = await StubServer.BodyAsync(request);
            var payCode = body.Str("payCode");
            var product = Products.Values.SelectMany(list => list).FirstOrDefault(item => item.ProductId == body.Str("productId"));
            if (product == null || payCode is not ("ALI_QR" or "WX_NATIVE"))
            {
                return StubServer.Fail(400, "下单参数无效");
            }

            if (product.IsSubscribe == "1" && payCode != "ALI_QR")
            {
                return StubServer.Fail(400, "订阅参数无效");
            }

            var fee = decimal.Parse(product.RealPrice, CultureInfo.InvariantCulture);
            var couponId = body.Str("couponId");
            if (couponId.Length > 0)
            {
                if (couponId != "new-user-" + userId || state.IsVip(userId) || product.Duration != "36500")
                {
                    return StubServer.Fail(400, "优惠券不可用");
                }

                fee = Math.Max(0, fee - CouponAmount);
            }

            var orderNo = DateTime.Now.ToString("yyyyMMddHHmmss") + Interlocked.Increment(ref orderCount).ToString("D4");
            var userOrders = orders.GetOrAdd(userId, _ => []);
            lock (userOrders)
            {
                userOrders.Insert(0, new Order(Now(), product.ProductName, fee.ToString("0.##", CultureInfo.InvariantCulture), orderNo, "1"));
            }

            var channel = payCode == "ALI_QR" ? "alipay" : "wxpay";
            // The QR content is a link on a placeholder host built from the order number, and no
            // payment provider is contacted, while a real pay QR encodes a link issued by the
            // chosen channel.
            return StubServer.Ok(new { content = $"https://pay.example/{channel}/{orderNo}", isSubscription = product.IsSubscribe == "1", orderNo });
        });

        app.MapPost("/api/user/orders", (HttpRequest request) =>
        {
            var userOrders = orders.GetOrAdd(request.UserId(), _ => []);
            lock (userOrders)
            {
                return StubServer.Ok(new { list = userOrders.ToArray() });
            }
        });

        app.MapPost("/api/user/rights/status", (HttpRequest request) =>
        {
            var userId = request.UserId();
            if (userId <= 0)
            {
                return StubServer.Fail(401, "请先登录");
            }

            var (vipStatus, vipEndTime) = VipOf(userId);
            return StubServer.Ok(new { vipStatus, vipEndTime });
        });

        app.MapPost("/api/user/rights/points", (HttpRequest request) =>
        {
            var userId = request.UserId();
            if (userId <= 0)
            {
                return StubServer.Fail(401, "请先登录");
            }

            var records = PointsOf(userId);
            int balance;
            lock (records)
            {
                balance = records.Sum(record => int.Parse(record.Points, CultureInfo.InvariantCulture));
            }

            var monthPoints = state.IsVip(userId) ? VipMonthPoints : 0;
            return StubServer.Ok(new { totalPoints = balance + monthPoints, monthPoints, oilPoints = 0 });
        });

        app.MapPost("/api/user/rights/records", async (HttpRequest request) =>
        {
            var userId = request.UserId();
            var type = (await StubServer.BodyAsync(request)).Str("type");
            if (userId <= 0 || type is not ("add" or "expend"))
            {
                return StubServer.Fail(400, userId <= 0 ? "请先登录" : "记录类型无效");
            }

            var records = PointsOf(userId);
            lock (records)
            {
                return StubServer.Ok(new { list = records.Where(record => record.Points.StartsWith('+') == (type == "add")).ToArray() });
            }
        });

        // Test only: the one way VIP status changes.
        app.MapPost("/__test/vip", async (HttpRequest request) =>
        {
            var body = await StubServer.BodyAsync(request);
            if (!long.TryParse(body.Str("userId"), out var userId) || userId <= 0)
            {
                return StubServer.Fail(400, "userId 无效");
            }

            state.Vip[userId] = (body.Str("vipStatus"), body.Str("vipEndTime"));
            return StubServer.Ok();
        });
    }
}
