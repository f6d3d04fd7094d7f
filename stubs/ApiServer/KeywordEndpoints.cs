// Stand-in for the outside keyword-extraction service (keywords by jieba.NET's TF-IDF).
using System.Collections.Concurrent;
using System.Text.Json;
using JiebaNet.Analyser;
using JiebaNet.Segmenter;

namespace welvatia.Stub;

public static class KeywordEndpoints
{
    private static readonly ConcurrentDictionary<string, bool> Tokens = new();
    private static readonly Lazy<TfidfExtractor> Extractor = new(() =>
    {
        ConfigManager.ConfigFileBaseDir = Path.Combine(AppContext.BaseDirectory, "Resources");
        return new TfidfExtractor();
    });

    public static void MapKeywordEndpoints(this WebApplication app)
    {
        app.MapPost("/oauth/2.0/token", (string? client_id, string? client_secret, string? grant_type) =>
        {
            if (string.IsNullOrEmpty(client_id) || string.IsNullOrEmpty(client_secret) || grant_type != "client_credentials")
            {
                return Results.Json(new { error = "invalid_client", error_description = "未知的客户端" }, statusCode: 401);
            }

            var token = Guid.NewGuid().ToString("N");
            // Tokens are kept until the process ends, so none ever expires here, unlike the
            // expires_in lifetime the response announces, which OAuth 2.0 gives in seconds.
            Tokens[token] = true;
            return Results.Json(new { access_token = token, expires_in = 2592000 });
        });

        app.MapPost("/rpc/2.0/nlp/v1/txt_keywords_extraction", async (HttpRequest request, string? access_token) =>
        {
            if (access_token is null || !Tokens.ContainsKey(access_token))
            {
                return Results.Json(new { error_code = 110, error_msg = "访问令牌无效或已过期" });
            }

            var body = await StubServer.BodyAsync(request);
            var text = body.TryGetProperty("text", out var texts) && texts.ValueKind == JsonValueKind.Array
                ? string.Join("\n", texts.EnumerateArray().Select(t => t.GetString()))
                : string.Empty;
            if (string.IsNullOrWhiteSpace(text))
            {
                return Results.Json(new { error_code = 282004, error_msg = "invalid parameter(s)" });
            }

            var results = Extractor.Value.ExtractTagsWithWeight(text, 10)
                .Select(pair => new { word = pair.Word, score = pair.Weight });
            return Results.Json(new { results });
        });
    }
}
