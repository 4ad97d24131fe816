using System.IO;
using System.Text.Json;
using MeltaLin.Models;

namespace MeltaLin.Services;

/// <summary>
/// Reads the old global favourites file (favorites.json beside settings.json); only the first
/// per-server scope is seeded from it.
/// </summary>
public sealed class FavoritesService
{
    private readonly string _filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeltaLin", "favorites.json");

    /// <summary>
    /// Never throws; a missing or unreadable file gives an empty list.
    /// </summary>
    public List<MediaItem> GetFavorites()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return new List<MediaItem>();
            }

            return JsonSerializer.Deserialize<List<MediaItem>>(File.ReadAllText(_filePath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<MediaItem>();
        }
        catch
        {
            return new List<MediaItem>();
        }
    }
}
