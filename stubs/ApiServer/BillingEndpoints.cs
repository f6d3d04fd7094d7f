// Stand-in for the backend's billing and user rights (products, coupon, payment QR, orders, VIP status, points).
namespace welvatia.Stub;

public static class BillingEndpoints
{
    public static void MapBillingEndpoints(this WebApplication app, StubState state)
    {
    }
}
