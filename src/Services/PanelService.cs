/*
 * Downloads a JSON configuration over HTTP and keeps only servers that are enabled and have a base
 * URL, sorted by priority and then by name. Any failure, including the 12-second timeout, a
 * network error, invalid JSON or a missing server list, returns a new default PanelConfig, so
 * exceptions do not reach callers. GetServersAsync simply returns the Servers list from LoadAsync.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using MeltaLin.Models;

namespace MeltaLin.Services;

public sealed class PanelService
{
    private readonly HttpClient _http;
    public string ConfigUrl { get; set; } = "https://panel.example/backend-desktop-config.php";

    public PanelService()
    {
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
    }

    public async Task<PanelConfig> LoadAsync()
    {
        try
        {
            var config = await _http.GetFromJsonAsync<PanelConfig>(ConfigUrl);
            if (config == null) return new PanelConfig();
            config.Servers = config.Servers
                .Where(x => x.Enabled && !string.IsNullOrWhiteSpace(x.BaseUrl))
                .OrderBy(x => x.Priority)
                .ThenBy(x => x.Name)
                .ToList();
            return config;
        }
        catch
        {
            return new PanelConfig();
        }
    }

    public async Task<List<ServerConfig>> GetServersAsync()
    {
        var cfg = await LoadAsync();
        return cfg.Servers;
    }
}
