/*
 * Holds one series episode with the id and container extension that BuildEpisodeUrl turns into a
 * stream URL, and a season entry for listing.
 */
namespace MeltaLin.Models;

public sealed class EpisodeItem
{
    public int EpisodeId { get; set; }
    public int SeasonNumber { get; set; }
    public string EpisodeNumber { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string ContainerExtension { get; set; } = string.Empty;
    public string? ImageUrl { get; set; }
    public string? Plot { get; set; }
    /// <summary>
    /// E.g. number "3" and title "Pilot" give "3. Pilot"; a blank or whitespace number shows only
    /// the title.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(EpisodeNumber) ? Title : $"{EpisodeNumber}. {Title}";
}

public sealed class SeasonItem
{
    public int SeasonNumber { get; set; }
    public string Name { get; set; } = string.Empty;
}
