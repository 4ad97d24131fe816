/*
 * Server list read from the panel's configuration; callers of PanelService get back only enabled
 * servers with a base URL, ordered by priority.
 */
namespace MeltaLin.Models;

public sealed class PanelConfig
{
    public List<ServerConfig> Servers { get; set; } = new();
}

public sealed class ServerConfig
{
    public string Name { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public int Priority { get; set; }
}
