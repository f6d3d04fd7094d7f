using welvatia.Models;

namespace welvatia.Services;

public sealed record UserRightStatusResult(string VipStatus, string VipEndTime);

public sealed record UserRightResult(int TotalPoints, int MonthPoints, int OilPoints);

internal sealed record ApiList<T>(IReadOnlyList<T>? List);

public sealed class UserRightsService
{
    // Short, because one caller blocks the UI thread.
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    public async Task<UserRightStatusResult> RefreshUserRightStatusAsync()
    {
        using var timeout = new CancellationTokenSource(RequestTimeout);
        var data = await ApiClient.PostAsync("api/user/rights/status", null, timeout.Token);
        return new UserRightStatusResult(ApiClient.ReadString(data, "vipStatus"), ApiClient.ReadString(data, "vipEndTime"));
    }

    public async Task<UserRightResult> GetUserRightAsync()
    {
        using var timeout = new CancellationTokenSource(RequestTimeout);
        var data = await ApiClient.PostAsync("api/user/rights/points", null, timeout.Token);
        return new UserRightResult(
            ApiClient.ReadInt(data, "totalPoints"),
            ApiClient.ReadInt(data, "monthPoints"),
            ApiClient.ReadInt(data, "oilPoints"));
    }

    public Task<IReadOnlyList<UserRightRecordItem>> GetUserRightRecordsAsync(string type) =>
        ReadListAsync<UserRightRecordItem>("api/user/rights/records", new { type });

    public Task<IReadOnlyList<ConsumptionRecordItem>> GetConsumptionRecordsAsync() =>
        ReadListAsync<ConsumptionRecordItem>("api/user/orders", null);

    private static async Task<IReadOnlyList<T>> ReadListAsync<T>(string path, object? body)
    {
        using var timeout = new CancellationTokenSource(RequestTimeout);
        var data = await ApiClient.PostAsync<ApiList<T>>(path, body, timeout.Token);
        return data?.List ?? [];
    }
}
