using System.Net.Http;
using System.Text.Json;

namespace welvatia.Utils;

public static class FriendlyErrorText
{
    public static string From(Exception ex) => ex switch
    {
        HttpRequestException => "网络连接失败，请检查网络后重试。",
        OperationCanceledException or TimeoutException => "请求超时，请稍后重试。",
        JsonException => "服务返回的数据有误，请稍后重试。",
        _ => string.IsNullOrWhiteSpace(ex.Message) ? "操作失败，请稍后重试。" : ex.Message
    };
}
