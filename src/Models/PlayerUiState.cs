/*
 * Persisted player interface state: the last live channel, the last category per section, and
 * per-scope favourites, watch history and hidden Continue Watching keys, plus a set of scopes
 * marked as initialized and an unscoped set of hidden keys.
 */
namespace MeltaLin.Models;

/// <summary>
/// Saved as player-ui-state.json beside settings.json. Scoped collections are keyed by
/// "user|server|baseUrl".
/// </summary>
public sealed class PlayerUiState
{
    public string LastLiveStreamId { get; set; } = string.Empty;
    public Dictionary<string, string> LastCategoryBySection { get; set; } = new();
    public HashSet<string> InitializedMediaScopes { get; set; } = new();
    public Dictionary<string, List<MediaItem>> FavoritesByScope { get; set; } = new();
    public Dictionary<string, List<WatchProgress>> HistoryByScope { get; set; } = new();
    public Dictionary<string, HashSet<string>> HiddenContinueKeysByScope { get; set; } = new();
    public HashSet<string> HiddenContinueKeys { get; set; } = new();
}
