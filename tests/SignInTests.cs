/*
 * Covers sign-in: PanelService filtering and ordering the panel's server list, and LoginAllAsync
 * trying every server with one set of credentials. Local TestServers play panel and login servers
 * that refuse, accept, or accept with values sent as strings, and one address has nothing
 * listening. The login servers accept only a password containing a space and a slash.
 */
using MeltaLin.Models;
using MeltaLin.Services;
using Xunit;

namespace MeltaLin.Tests;

public class SignInTests
{
    [Fact]
    public async Task Panel_keeps_enabled_servers_with_a_base_url_in_priority_order()
    {
        using var panel = new TestServer(_ => TestServer.Json("""
            {"servers":[
              {"name":"Off","baseUrl":"http://off","enabled":false,"priority":0},
              {"name":"Second","baseUrl":"http://two","enabled":true,"priority":2},
              {"name":"Blank","baseUrl":" ","enabled":true,"priority":0},
              {"name":"First","baseUrl":"http://one","enabled":true,"priority":1}
            ]}
            """));
        // PanelService reads from ConfigUrl; this TestServer returns the same JSON for any path.
        var service = new PanelService { ConfigUrl = panel.BaseUrl + "/config" };

        var servers = await service.GetServersAsync();

        // The disabled and blank-URL servers are removed and the rest are sorted by ascending
        // priority.
        Assert.Equal(new[] { "First", "Second" }, servers.Select(x => x.Name));
        Assert.Equal("http://one", servers[0].BaseUrl);
    }

    [Fact]
    public async Task LoginAll_keeps_a_session_for_each_server_that_accepts_in_panel_order()
    {
        // Noon UTC on 31/12/2026; auth and exp_date come once as numbers and once as strings.
        const long expiry = 1798718400;
        using var refusing = new TestServer(_ => TestServer.Json("""{"user_info":{"auth":0}}"""));
        using var accepting = XtreamServer(auth: "1", exp: expiry.ToString());
        using var acceptingToo = XtreamServer(auth: "\"1\"", exp: "\"" + expiry + "\"");
        // Down points at port 1, where nothing listens, so its login throws and becomes null.
        // Accepts has a trailing slash that BuildApiUrl trims before the request.
        var servers = new List<ServerConfig>
        {
            new() { Name = "Refuses", BaseUrl = refusing.BaseUrl, Enabled = true },
            new() { Name = "Down", BaseUrl = "http://127.0.0.1:1", Enabled = true },
            new() { Name = "Accepts", BaseUrl = accepting.BaseUrl + "/", Enabled = true },
            new() { Name = "AcceptsToo", BaseUrl = acceptingToo.BaseUrl, Enabled = true }
        };
        var service = new XtreamService();

        var sessions = await service.LoginAllAsync(servers, "ana", "p@ss w/1");
        var wrong = await service.LoginAllAsync(servers, "ana", "nope");

        // Task.WhenAll keeps input order, so the sessions follow the list even though the logins
        // run concurrently.
        Assert.Equal(new[] { "Accepts", "AcceptsToo" }, sessions.Select(x => x.ServerName));
        // The session keeps the base URL as configured, trailing slash included; only the request
        // URL is trimmed.
        Assert.Equal(accepting.BaseUrl + "/", sessions[0].ServerBaseUrl);
        Assert.All(sessions, x => Assert.Equal("31/12/2026", x.ExpirationDate));
        Assert.All(sessions, x => Assert.Equal(("ana", "p@ss w/1"), (x.Username, x.Password)));
        // The wrong password is refused by every server, leaving an empty list.
        Assert.Empty(wrong);
    }

    /// <summary>
    /// Accepts only ana / "p@ss w/1", which reaches it only when the password is escaped.
    /// </summary>
    private static TestServer XtreamServer(string auth, string exp) => new(request =>
        request.Url!.AbsolutePath == "/player_api.php" && request.QueryString["username"] == "ana" && request.QueryString["password"] == "p@ss w/1"
            ? TestServer.Json($$$"""{"user_info":{"auth":{{{auth}}},"exp_date":{{{exp}}}},"server_info":{}}""")
            : TestServer.Json("""{"user_info":{"auth":0}}"""));
}
