/*
 * Keeps the app settings as an indented JSON file in a MeltaLin folder under the user's local
 * application data, which the constructor creates. Load falls back to defaults when the file is
 * missing, unreadable or deserializes to null, and Save swallows write errors, so neither call
 * throws. ClearCache deletes and recreates a cache subfolder in the same folder.
 */
using System;
using System.IO;
using System.Text.Json;
using MeltaLin.Models;

namespace MeltaLin.Services;

public sealed class SettingsService
{
    private readonly string _folderPath;
    private readonly string _filePath;
    /// <summary>
    /// Case-insensitive matching lets a file whose keys differ only in case still load.
    /// </summary>
    private readonly JsonSerializerOptions _options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public SettingsService()
    {
        _folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeltaLin");
        _filePath = Path.Combine(_folderPath, "settings.json");
        Directory.CreateDirectory(_folderPath);
    }

    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return new AppSettings();
            }

            // A JSON literal null deserializes to null, which is replaced by defaults.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_filePath), _options) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        try
        {
            var json = JsonSerializer.Serialize(settings, _options);
            File.WriteAllText(_filePath, json);
        }
        catch
        {
            // Configuracao local nunca deve impedir reproducao.
        }
    }

    public void ClearCache()
    {
        // Deleting recursively and then recreating leaves an empty cache folder in place.
        var cache = Path.Combine(_folderPath, "cache");
        try
        {
            if (Directory.Exists(cache))
            {
                Directory.Delete(cache, true);
            }

            Directory.CreateDirectory(cache);
        }
        catch
        {
            // Cache e apenas utilitario.
        }
    }
}
