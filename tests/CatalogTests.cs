/*
 * Checks XtreamService's catalog calls against a local TestServer whose handler picks a canned
 * JSON answer from the request's action text. Each test builds a fresh server and a session
 * pointing at it, calls the service and compares the parsed items. The answers mix numeric and
 * string ids, so both ReadString and ReadInt paths run. Unknown actions get a failing response, so
 * the split between list calls that throw and detail calls that return null can be checked.
 */
using MeltaLin.Models;
using MeltaLin.Services;
using Xunit;
using static MeltaLin.Services.XtreamService;

namespace MeltaLin.Tests;

public class CatalogTests
{
    /// <summary>
    /// Keys are the whole query text after "&amp;action=", so extra parameters such as category_id
    /// or vod_id are part of the key and only the exact call matches.
    /// </summary>
    private static readonly Dictionary<string, string> Answers = new()
    {
        ["get_live_categories"] = """[{"category_id":"1","category_name":"News"}]""",
        ["get_vod_categories"] = """[{"category_id":3,"category_name":"Drama"},{"category_id":"4","category_name":"Comedy"}]""",
        ["get_series_categories"] = """[{"category_id":"5","category_name":"Kids"}]""",
        ["get_live_streams"] = """[{"stream_id":"101","name":"Canal 1","category_id":"1","stream_icon":"http://img/101.png"}]""",
        ["get_vod_streams"] = """[{"stream_id":202,"name":"Filme","category_id":3,"stream_icon":"http://img/202.png","container_extension":"mkv"}]""",
        ["get_vod_streams&category_id=4"] = """[]""",
        ["get_series"] = """[{"series_id":"303","name":"Serie","category_id":"5","cover":"http://img/303.jpg","plot":"Enredo"}]""",
        ["get_vod_info&vod_id=202"] = """{"info":{"plot":"Sinopse","rating":7.5},"movie_data":{"stream_id":202}}""",
        ["get_series_info&series_id=303"] = """{"info":{"plot":"Enredo"},"episodes":{"1":[{"id":"9001","episode_num":1,"title":"Piloto","container_extension":"mp4"}]}}"""
    };

    private static TestServer Server() => new(request =>
    {
        // The API URL puts username and password before action, so element 1 of the split is the
        // action with any trailing parameters; a query without "&action=" yields "", which matches
        // no key.
        var action = request.Url!.Query.Split("&action=").ElementAtOrDefault(1) ?? "";
        // Only the username is checked here; the password is never compared.
        return request.QueryString["username"] == "ana" && Answers.TryGetValue(action, out var json) ? TestServer.Json(json) : TestServer.Json("oops", 500);
    });

    private static UserSession Session(TestServer server) => new() { Username = "ana", Password = "pw", ServerName = "S", ServerBaseUrl = server.BaseUrl };

    [Fact]
    public async Task Categories_of_each_section_come_from_their_action()
    {
        using var server = Server();
        var service = new XtreamService();
        var session = Session(server);

        var live = await service.GetLiveCategoriesAsync(session);
        var movies = await service.GetMovieCategoriesAsync(session);
        var series = await service.GetSeriesCategoriesAsync(session);

        Assert.Equal(("1", "News"), (live.Single().Id, live.Single().Name));
        // Category 3 arrives as a JSON number and ReadString returns its raw text, so it becomes
        // "3" just like the string ids.
        Assert.Equal(new[] { ("3", "Drama"), ("4", "Comedy") }, movies.Select(x => (x.Id, x.Name)));
        Assert.Equal(("5", "Kids"), (series.Single().Id, series.Single().Name));
    }

    [Fact]
    public async Task Lists_of_each_section_become_media_items_of_their_type()
    {
        using var server = Server();
        var service = new XtreamService();
        var session = Session(server);

        // A null category appends no category_id, so the request matches the plain
        // get_live_streams key.
        var channel = Assert.Single(await service.GetLiveStreamsAsync(session, null));
        var movie = Assert.Single(await service.GetMoviesAsync(session, null));
        var show = Assert.Single(await service.GetSeriesAsync(session, null));
        var filtered = await service.GetMoviesAsync(session, "4");

        // The channel answer has no container_extension; ReadString gives "" and EmptyToNull turns
        // that into null.
        Assert.Equal((101, "Canal 1", MediaType.Live, "1", "http://img/101.png", (string?)null), (channel.StreamId, channel.Name, channel.Type, channel.CategoryId, channel.StreamIcon, channel.ContainerExtension));
        Assert.Equal((202, "Filme", MediaType.Movie, "3", "http://img/202.png", "mkv"), (movie.StreamId, movie.Name, movie.Type, movie.CategoryId, movie.StreamIcon, movie.ContainerExtension));
        // Series read series_id as StreamId and fall back to cover when stream_icon is absent.
        Assert.Equal((303, "Serie", MediaType.Series, "5", "http://img/303.jpg", "Enredo"), (show.StreamId, show.Name, show.Type, show.CategoryId, show.StreamIcon, show.Plot));
        // Category "4" adds "&category_id=4", whose answer is an empty array, so the result is an
        // empty list rather than an error.
        Assert.Empty(filtered);
    }

    [Fact]
    public async Task Failed_list_loads_throw_so_the_caller_can_report_them()
    {
        // One server sends a body that is not JSON and the other a 500 status, so both the parse
        // path and the HTTP path are covered.
        using var server = new TestServer(_ => TestServer.Json("not json"));
        using var failing = new TestServer(_ => TestServer.Json("[]", 500));
        var service = new XtreamService();

        await Assert.ThrowsAnyAsync<Exception>(() => service.GetLiveCategoriesAsync(Session(server)));
        await Assert.ThrowsAnyAsync<Exception>(() => service.GetSeriesAsync(Session(failing), null));
    }

    [Fact]
    public async Task Details_come_back_as_documents_and_failures_as_null()
    {
        using var server = Server();
        using var failing = new TestServer(_ => TestServer.Json("{}", 500));
        var service = new XtreamService();

        using var movie = await service.GetVodInfoAsync(Session(server), 202);
        using var series = await service.GetSeriesInfoRawAsync(Session(server), 303);

        var info = movie!.RootElement.GetProperty("info");
        Assert.Equal(("Sinopse", "7.5"), (ReadString(info, "plot"), ReadString(info, "rating")));
        var episode = series!.RootElement.GetProperty("episodes").GetProperty("1")[0];
        // The id comes as the string "9001" and episode_num as the number 1; a missing property
        // reads as 0.
        Assert.Equal((9001, "1", 0), (ReadInt(episode, "id"), ReadString(episode, "episode_num"), ReadInt(episode, "missing")));
        Assert.Null(await service.GetVodInfoAsync(Session(failing), 202));
        // Id 404 builds a query that is not in Answers, so the handler fails and
        // TryGetDocumentAsync returns null.
        Assert.Null(await service.GetSeriesInfoRawAsync(Session(server), 404));
    }
}
