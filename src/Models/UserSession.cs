/*
 * Holds the credentials and server of one accepted login as LoginAllAsync builds it, and a saved
 * login that pairs one username and password with a list of sessions.
 */
namespace MeltaLin.Models;

public sealed class UserSession
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public string ServerBaseUrl { get; set; } = string.Empty;
    /// <summary>
    /// Shown as is in the top bar, e.g. "31/12/2026".
    /// </summary>
    public string ExpirationDate { get; set; } = string.Empty;
}

public sealed class LoginAccessProfile
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public List<UserSession> Sessions { get; set; } = new();
}
