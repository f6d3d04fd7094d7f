/*
 * Holds one consumption record's raw string fields and derives display labels from them, with
 * fallbacks for blank values.
 */
using System.Net.Http;
using System.Text.Json;

namespace welvatia.Services;

public sealed record ConsumptionRecordItem(
    string Time,
string Name,
    string Fee,
    string OrderNo,
    string Status)
{
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Name) ? "消费记录" : Name;

    /// <summary>
    /// Only a Status of exactly "1" gets the first label; any other value, including empty or null,
    /// gets the second.
    /// </summary>
    public string StatusText =>
        Status == "1" ? "待支付金额" : "已支付金额";

    public string FeeText =>
        string.IsNullOrWhiteSpace(Fee)
            ? string.Empty
            : "¥ " + Fee;

    public string DisplayOrderNo =>
        string.IsNullOrWhiteSpace(OrderNo)
            ? string.Empty
            : "订单号：" + OrderNo;
}
