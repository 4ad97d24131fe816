using MeltaLin.Models;
using MeltaLin.Services;
using Xunit;

namespace MeltaLin.Tests;

public class PlayTests
{
    /// <summary>
    /// Serves a generated WAV (3 s of a 440 Hz tone) for the movie and live paths, 404 elsewhere.
    /// </summary>
    private static TestServer MediaServer()
    {
        var wav = MakeWav(seconds: 3);
        return new TestServer(request => request.Url!.AbsolutePath is "/movie/ana/pw/202.wav" or "/live/ana/pw/101.ts" ? (200, wav) : (404, Array.Empty<byte>()));
    }

    [Fact]
    public async Task Movie_and_live_urls_start_playing_and_the_movie_advances()
    {
        using var server = MediaServer();
        var session = new UserSession { Username = "ana", Password = "pw", ServerBaseUrl = server.BaseUrl };
        var xtream = new XtreamService();
        using var player = new PlayerService(new AppSettings());
        var movie = new MediaItem { StreamId = 202, Type = MediaType.Movie, ContainerExtension = "wav" };

        var started = Next(h => player.PlaybackStarted += h);
        Assert.True(player.Play(xtream.BuildMovieUrl(session, movie), movie));
        Assert.Equal(player.CurrentPlaybackGeneration, await started);
        Assert.True(SpinWait.SpinUntil(() => player.PositionMilliseconds > 0, TimeSpan.FromSeconds(10)));

        var live = new MediaItem { StreamId = 101, Type = MediaType.Live };
        started = Next(h => player.PlaybackStarted += h);
        Assert.True(player.Play(xtream.BuildLiveUrl(session, live.StreamId), live));
        Assert.Equal(player.CurrentPlaybackGeneration, await started);
        player.MediaPlayer.Stop();
    }

    [Fact]
    public async Task A_url_answering_404_ends_in_playback_failed()
    {
        using var server = MediaServer();
        using var player = new PlayerService(new AppSettings());
        var movie = new MediaItem { StreamId = 999, Type = MediaType.Movie, ContainerExtension = "mp4" };

        var failed = Next(h => player.PlaybackFailed += h);
        player.Play(new XtreamService().BuildMovieUrl(new UserSession { Username = "ana", Password = "pw", ServerBaseUrl = server.BaseUrl }, movie), movie);

        Assert.Equal(player.CurrentPlaybackGeneration, await failed);
    }

    private static async Task<int> Next(Action<Action<int>> subscribe)
    {
        var source = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(generation => source.TrySetResult(generation));
        return await source.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }

    private static byte[] MakeWav(int seconds)
    {
        const int rate = 8000;
        var samples = rate * seconds;
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8); writer.Write(36 + samples * 2); writer.Write("WAVE"u8);
        writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
        writer.Write(rate); writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(samples * 2);
        for (var i = 0; i < samples; i++) writer.Write((short)(Math.Sin(2 * Math.PI * 440 * i / rate) * 8000));
        writer.Flush();
        return stream.ToArray();
    }
}
