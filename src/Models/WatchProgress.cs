/*
 * Holds playback progress for a live, movie or series item under a composite string key, and
 * derives a clamped percentage and display text from its millisecond position and duration.
 */
using System;

namespace MeltaLin.Models;

public enum MediaType
{
    Live,
    Movie,
    Series
}

public sealed class WatchProgress
{
    public string Key { get; set; } = string.Empty;
    public int StreamId { get; set; }
    public MediaType Type { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SeasonNumber { get; set; }
    public string? EpisodeNum { get; set; }
    public string? ImageUrl { get; set; }
    public string? ContainerExtension { get; set; }
    public long PositionMilliseconds { get; set; }
    public long DurationMilliseconds { get; set; }
    public bool Completed { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    /// <summary>
    /// A non-positive duration gives 0 instead of dividing; a position of 90000 against 60000 ms
    /// gives 150, clamped to 100.
    /// </summary>
    public double ProgressPercent => DurationMilliseconds <= 0 ? 0 : Math.Clamp(PositionMilliseconds * 100d / DurationMilliseconds, 0, 100);
    public string ProgressText
    {
        get
        {
            var position = TimeSpan.FromMilliseconds(PositionMilliseconds);
            var duration = TimeSpan.FromMilliseconds(DurationMilliseconds);
            // With an unknown duration only the position is shown, e.g. "2min 05s".
            return DurationMilliseconds <= 0 ? FormatTime(position) : $"{FormatTime(position)} de {FormatTime(duration)}";
        }
    }
    /// <summary>
    /// A null episode leaves the last segment empty, so series 12, season 2 gives "Series:12:2:".
    /// </summary>
    public static string CreateKey(MediaType type, int streamId, int seasonNumber = 0, string? episodeNum = null)
        => $"{type}:{streamId}:{seasonNumber}:{episodeNum ?? string.Empty}";
    /// <summary>
    /// Hours come from truncated TotalHours, so 90 minutes reads "1h 30min".
    /// </summary>
    private static string FormatTime(TimeSpan value)
        => value.TotalHours >= 1 ? $"{(int)value.TotalHours}h {value.Minutes:00}min" : $"{value.Minutes}min {value.Seconds:00}s";
}
