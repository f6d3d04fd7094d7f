/*
 * Extracts keywords from text through a remote HTTP service that needs an access token.
 * ExtractKeywordsAsync checks the text, gets a token from GetTokenAsync, posts the text as JSON
 * and reduces the reply to distinct words. GetTokenAsync reuses a token kept on the UserSession
 * for up to ten days; otherwise it requests a new one and saves it there.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace welvatia.Services;

public sealed class KeywordExtractionService
{
    private const string ClientId = "YOUR_CLIENT_ID";
    private const string ClientSecret = "YOUR_CLIENT_SECRET";
    private static readonly string KeywordApiBaseUrl =
        (Environment.GetEnvironmentVariable("WELVATIA_KEYWORD_API_BASE_URL") ?? "https://aip.baidubce.com/").TrimEnd('/');
    private static readonly string TokenApi = KeywordApiBaseUrl + "/oauth/2.0/token";
    private static readonly string KeywordApi = KeywordApiBaseUrl + "/rpc/2.0/nlp/v1/txt_keywords_extraction";
    /// <summary>
    /// A single static client is shared by every instance and call.
    /// </summary>
    private static readonly HttpClient HttpClient = new();
    private static readonly TimeSpan TokenRefreshInterval = TimeSpan.FromDays(10);

    public async Task<IReadOnlyList<string>> ExtractKeywordsAsync(string content, CancellationToken cancellationToken = default)
    {
        // Null and whitespace-only input both become empty and are rejected before any network
        // call.
        var normalizedContent = content?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedContent))
        {
            throw new InvalidOperationException("请输入文案。");
        }

        var accessToken = await GetTokenAsync(cancellationToken);
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"{KeywordApi}?access_token={Uri.EscapeDataString(accessToken)}");
        var payload = new Dictionary<string, string[]>
        {
            ["text"] = [normalizedContent]
        };
        var json = JsonSerializer.Serialize(payload);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");

        using var response = await HttpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        var root = document.RootElement;

        // A reply can have a success status but still carry an error message in its body, so a
        // non-blank error_msg is raised as an exception.
        if (root.TryGetProperty("error_msg", out var errorElement) &&
            errorElement.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(errorElement.GetString()))
        {
            throw new InvalidOperationException(errorElement.GetString());
        }

        // A missing or non-array results field gives an empty list rather than an error.
        if (!root.TryGetProperty("results", out var resultsElement) || resultsElement.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        // Items without a string word are dropped, and duplicates are removed ignoring case while
        // keeping the first spelling, so "AI", "ai", "Data" becomes "AI", "Data".
        return resultsElement.EnumerateArray()
            .Select(item => item.TryGetProperty("word", out var wordElement) && wordElement.ValueKind == JsonValueKind.String
                ? wordElement.GetString() ?? string.Empty
                : string.Empty)
            .Where(word => !string.IsNullOrWhiteSpace(word))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static async Task<string> GetTokenAsync(CancellationToken cancellationToken)
    {
        var session = UserSession.Load();
        // A cached token is reused only if it was stored less than ten days ago; at exactly ten
        // days a new one is fetched.
        if (!string.IsNullOrWhiteSpace(session.CachedKeywordToken) &&
            session.CachedKeywordTokenTimeUtc > DateTime.UtcNow.Subtract(TokenRefreshInterval))
        {
            return session.CachedKeywordToken;
        }

        var uri = $"{TokenApi}?client_id={Uri.EscapeDataString(ClientId)}&client_secret={Uri.EscapeDataString(ClientSecret)}&grant_type=client_credentials";
        using var response = await HttpClient.PostAsync(uri, null, cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        var root = document.RootElement;
        var accessToken = root.TryGetProperty("access_token", out var tokenElement) && tokenElement.ValueKind == JsonValueKind.String
            ? tokenElement.GetString() ?? string.Empty
            : string.Empty;
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new InvalidOperationException("获取关键词服务令牌失败。");
        }

        // The new token and its fetch time are stored on the session, so later calls within the
        // interval skip the token request.
        session.CachedKeywordToken = accessToken;
        session.CachedKeywordTokenTimeUtc = DateTime.UtcNow;
        session.Save();
        return accessToken;
    }
}
