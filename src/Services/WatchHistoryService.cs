/*
 * Tracks playback positions for non-live media in memory and mirrors the whole list to
 * watch-progress.json under the local application data folder. The constructor loads the file
 * once, every change rewrites it in full, and read methods query only the in-memory list. Entries
 * are keyed by WatchProgress.CreateKey from type, stream id, season and episode, so each episode
 * has its own record. Load and save failures are swallowed, leaving an empty list or an unsaved
 * change.
 */
using System.IO;
using System.Text.Json;
using MeltaLin.Models;

namespace MeltaLin.Services;

public sealed class WatchHistoryService
{
    private readonly string _folderPath;
    private readonly string _filePath;
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// The single in-memory copy that every method reads and writes; Load replaces it.
    /// </summary>
    private List<WatchProgress> _items = new();

    public WatchHistoryService()
    {
        _folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeltaLin");
        _filePath = Path.Combine(_folderPath, "watch-progress.json");
        Directory.CreateDirectory(_folderPath);
        Load();
    }

    public void SaveProgress(MediaItem item, long positionMilliseconds, long durationMilliseconds)
    {
        if (item.Type == MediaType.Live)
        {
            return;
        }

        // A zero or negative duration gives no usable ratio, so nothing is recorded.
        if (durationMilliseconds <= 0)
        {
            return;
        }

        var key = WatchProgress.CreateKey(item.Type, item.StreamId, item.SeasonNumber, item.EpisodeNum);
        var existing = _items.FirstOrDefault(x => x.Key == key);
        // Playback at 93% or more counts as finished; for example, 93,000 of 100,000 ms is
        // completed, while 92,999 is not.
        var completed = (double)positionMilliseconds / durationMilliseconds >= 0.93;

        if (existing is null)
        {
            // Descriptive fields are copied only when the entry is created; later calls update
            // only position, duration, time and completion.
            existing = new WatchProgress
            {
                Key = key,
                StreamId = item.StreamId,
                Name = item.Name,
                Type = item.Type,
                SeasonNumber = item.SeasonNumber,
                EpisodeNum = item.EpisodeNum,
                ImageUrl = item.StreamIcon,
                ContainerExtension = item.ContainerExtension
            };
            _items.Add(existing);
        }

        existing.PositionMilliseconds = positionMilliseconds;
        existing.DurationMilliseconds = durationMilliseconds;
        existing.UpdatedAt = DateTime.Now;
        existing.Completed = completed;

        if (completed)
        {
            // Completed items store position 0, so a rewatch starts from the beginning.
            existing.PositionMilliseconds = 0;
        }

        Save();
    }

    public long GetResumePosition(MediaItem item)
    {
        var key = WatchProgress.CreateKey(item.Type, item.StreamId, item.SeasonNumber, item.EpisodeNum);
        var existing = _items.FirstOrDefault(x => x.Key == key);
        // Unknown or finished items resume from 0.
        if (existing is null || existing.Completed)
        {
            return 0;
        }

        return existing.PositionMilliseconds;
    }

    public List<WatchProgress> GetContinueWatching(MediaType? type = null)
    {
        // Leaves out completed items and those 30 seconds or less in; the result is newest first
        // and capped at 50.
        IEnumerable<WatchProgress> query = _items.Where(x => !x.Completed && x.PositionMilliseconds > 30_000);

        if (type.HasValue)
        {
            query = query.Where(x => x.Type == type.Value);
        }

        return query
            .OrderByDescending(x => x.UpdatedAt)
            .Take(50)
            .ToList();
    }

    public void Remove(string key)
    {
        _items.RemoveAll(x => x.Key == key);
        Save();
    }

    public void Clear()
    {
        _items.Clear();
        Save();
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                _items = new List<WatchProgress>();
                return;
            }

            var json = File.ReadAllText(_filePath);
            _items = JsonSerializer.Deserialize<List<WatchProgress>>(json, _jsonOptions) ?? new List<WatchProgress>();
        }
        catch
        {
            _items = new List<WatchProgress>();
        }
    }

    private void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(_items, _jsonOptions);
            // Serializes the entire list each time; write errors are ignored, so memory and disk
            // can differ.
            File.WriteAllText(_filePath, json);
        }
        catch
        {
        }
    }
}
