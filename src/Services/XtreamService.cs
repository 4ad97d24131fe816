using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using MeltaLin.Models;

namespace MeltaLin.Services;

/// <summary>
/// Client of the servers' player_api.php JSON protocol, and the builder of their stream URLs.
/// </summary>
public sealed class XtreamService
{
    private readonly HttpClient _http;

    public XtreamService()
    {
        // Caps each request at 20 seconds; a timeout surfaces as an exception like any other
        // network failure.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>
    /// Asks every server at once and keeps the panel's order; servers that fail or refuse the
    /// credentials are left out, so an empty list means nobody accepted them.
    /// </summary>
    public async Task<List<UserSession>> LoginAllAsync(List<ServerConfig> servers, string username, string password)
    {
        var sessions = await Task.WhenAll(servers.Select(server => LoginAsync(server, username, password)));
        return sessions.OfType<UserSession>().ToList();
    }

    public Task<List<CategoryItem>> GetLiveCategoriesAsync(UserSession session) => GetCategoriesAsync(session, "get_live_categories");

    public Task<List<CategoryItem>> GetMovieCategoriesAsync(UserSession session) => GetCategoriesAsync(session, "get_vod_categories");

    public Task<List<CategoryItem>> GetSeriesCategoriesAsync(UserSession session) => GetCategoriesAsync(session, "get_series_categories");

    public Task<List<MediaItem>> GetLiveStreamsAsync(UserSession session, string? categoryId) => GetMediaAsync(session, "get_live_streams", categoryId, MediaType.Live);

    public Task<List<MediaItem>> GetMoviesAsync(UserSession session, string? categoryId) => GetMediaAsync(session, "get_vod_streams", categoryId, MediaType.Movie);

    public Task<List<MediaItem>> GetSeriesAsync(UserSession session, string? categoryId) => GetMediaAsync(session, "get_series", categoryId, MediaType.Series);

    /// <summary>
    /// Never throws; any failure returns null.
    /// </summary>
    public Task<JsonDocument?> GetVodInfoAsync(UserSession session, int vodId) => TryGetDocumentAsync($"{BuildApiUrl(session)}&action=get_vod_info&vod_id={vodId}");

    /// <summary>
    /// Never throws; any failure returns null.
    /// </summary>
    public Task<JsonDocument?> GetSeriesInfoRawAsync(UserSession session, int seriesId) => TryGetDocumentAsync($"{BuildApiUrl(session)}&action=get_series_info&series_id={seriesId}");

    public string BuildLiveUrl(UserSession session, int streamId) => BuildStreamUrl(session, "live", $"{streamId}.ts");

    public string BuildMovieUrl(UserSession session, MediaItem item) => BuildStreamUrl(session, "movie", $"{item.StreamId}.{item.ContainerExtension}");

    public string BuildEpisodeUrl(UserSession session, EpisodeItem episode) => BuildStreamUrl(session, "series", $"{episode.EpisodeId}.{episode.ContainerExtension}");

    /// <summary>
    /// A missing or null property, or an element that is not an object, reads as an empty string;
    /// numbers come back as their JSON text, e.g. 42 reads "42".
    /// </summary>
    public static string ReadString(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
        {
            return string.Empty;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Reads numbers sent either as numbers or as strings, e.g. 7 and "7"; anything else is 0.
    /// </summary>
    public static int ReadInt(JsonElement element, string name)
        => int.TryParse(ReadString(element, name).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;

    private async Task<UserSession?> LoginAsync(ServerConfig server, string username, string password)
    {
        try
        {
            using var document = await GetDocumentAsync(BuildApiUrl(server.BaseUrl, username, password));
            if (!document.RootElement.TryGetProperty("user_info", out var info) || ReadInt(info, "auth") != 1)
            {
                return null;
            }

            // exp_date is in Unix seconds; an absent or unlimited expiry leaves the text empty.
            var expiration = long.TryParse(ReadString(info, "exp_date"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds)
                ? DateTimeOffset.FromUnixTimeSeconds(seconds).ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
                : string.Empty;

            return new UserSession
            {
                Username = username,
                Password = password,
                ServerName = server.Name,
                ServerBaseUrl = server.BaseUrl,
                ExpirationDate = expiration
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// HTTP and JSON failures propagate, so the caller can tell a failed load from an empty one.
    /// </summary>
    private async Task<List<CategoryItem>> GetCategoriesAsync(UserSession session, string action)
    {
        using var document = await GetDocumentAsync($"{BuildApiUrl(session)}&action={action}");
        return document.RootElement.EnumerateArray()
            .Select(x => new CategoryItem
            {
                Id = ReadString(x, "category_id"),
                Name = ReadString(x, "category_name")
            })
            .ToList();
    }

    /// <summary>
    /// HTTP and JSON failures propagate, so the caller can tell a failed load from an empty one.
    /// </summary>
    private async Task<List<MediaItem>> GetMediaAsync(UserSession session, string action, string? categoryId, MediaType type)
    {
        var url = $"{BuildApiUrl(session)}&action={action}";
        if (!string.IsNullOrWhiteSpace(categoryId))
        {
            url += "&category_id=" + Uri.EscapeDataString(categoryId);
        }

        using var document = await GetDocumentAsync(url);
        return document.RootElement.EnumerateArray()
            .Select(x => new MediaItem
            {
                // Series lists carry series_id and cover where the other lists carry stream_id
                // and stream_icon.
                StreamId = ReadInt(x, type == MediaType.Series ? "series_id" : "stream_id"),
                Name = ReadString(x, "name"),
                Type = type,
                CategoryId = ReadString(x, "category_id"),
                StreamIcon = EmptyToNull(ReadString(x, "stream_icon")) ?? EmptyToNull(ReadString(x, "cover")),
                ContainerExtension = EmptyToNull(ReadString(x, "container_extension")),
                Plot = EmptyToNull(ReadString(x, "plot"))
            })
            .ToList();
    }

    private async Task<JsonDocument?> TryGetDocumentAsync(string url)
    {
        try
        {
            return await GetDocumentAsync(url);
        }
        catch
        {
            return null;
        }
    }

    private async Task<JsonDocument> GetDocumentAsync(string url)
    {
        var json = await _http.GetStringAsync(url);
        return JsonDocument.Parse(json);
    }

    private static string BuildApiUrl(UserSession session) => BuildApiUrl(session.ServerBaseUrl, session.Username, session.Password);

    private static string BuildApiUrl(string baseUrl, string username, string password)
        => $"{baseUrl.TrimEnd('/')}/player_api.php?username={Uri.EscapeDataString(username)}&password={Uri.EscapeDataString(password)}";

    private static string BuildStreamUrl(UserSession session, string kind, string file)
        => $"{session.ServerBaseUrl.TrimEnd('/')}/{kind}/{Uri.EscapeDataString(session.Username)}/{Uri.EscapeDataString(session.Password)}/{file}";

    private static string? EmptyToNull(string value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
