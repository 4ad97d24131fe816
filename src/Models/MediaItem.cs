namespace MeltaLin.Models;

public sealed class MediaItem
{
    public int StreamId { get; set; }
    public string Name { get; set; } = string.Empty;
    public MediaType Type { get; set; }
    public string CategoryId { get; set; } = string.Empty;
    public string? StreamIcon { get; set; }
    public string? Plot { get; set; }
    public string? ContainerExtension { get; set; }
    public int SeasonNumber { get; set; }
    public string? EpisodeNum { get; set; }
    public bool IsFavorite { get; set; }
    /// <summary>
    /// Set when the item's category is an adult one, so a copy kept in favourites stays protected.
    /// </summary>
    public bool IsAdult { get; set; }
}
