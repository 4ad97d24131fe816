/*
 * Runs the real PlayerService on LibVLC against a local TestServer that serves a generated WAV
 * file. Each Play raises PlaybackStarted or PlaybackFailed carrying a generation number, and the
 * tests expect it to equal CurrentPlaybackGeneration, which ties the event to the latest Play.
 * Next subscribes before Play and awaits the first event, with a 20 s limit. Timed waits use
 * SpinUntil, because state changes arrive on the player's own threads.
 */
using MeltaLin.Models;
using MeltaLin.Services;
using Xunit;

namespace MeltaLin.Tests;

public class PlayTests
{
    /// <summary>
    /// Serves a generated WAV (30 s of a 440 Hz tone) for the movie and live paths, 404 elsewhere.
    /// </summary>
    private static TestServer MediaServer()
    {
        var wav = MakeWav(seconds: 30);
        // These are the paths BuildMovieUrl and BuildLiveUrl produce for the test session with ids
        // 202 and 101; any other path gets 404 with an empty body.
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

        // Subscribing before Play means an event raised at once is not missed.
        var started = Next(h => player.PlaybackStarted += h);
        Assert.True(player.Play(xtream.BuildMovieUrl(session, movie), movie));
        Assert.Equal(player.CurrentPlaybackGeneration, await started);
        Assert.True(SpinWait.SpinUntil(() => player.PositionMilliseconds > 0, TimeSpan.FromSeconds(10)));

        var live = new MediaItem { StreamId = 101, Type = MediaType.Live };
        // A new Next is needed because the first source is already completed; its handler stays
        // subscribed, but TrySetResult on a completed source does nothing.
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
        // Play's return value is ignored; the failure is expected to arrive only through the
        // event.
        player.Play(new XtreamService().BuildMovieUrl(new UserSession { Username = "ana", Password = "pw", ServerBaseUrl = server.BaseUrl }, movie), movie);

        Assert.Equal(player.CurrentPlaybackGeneration, await failed);
    }

    [Fact]
    public async Task Play_pause_play_pause_ends_paused()
    {
        using var server = MediaServer();
        using var player = new PlayerService(new AppSettings());
        await StartMovie(player, server.BaseUrl);

        // Three toggles: pause, resume, pause. Each step waits for the native state, so the final
        // state reflects all three.
        player.TogglePlayPause();
        Assert.True(SpinWait.SpinUntil(() => player.MediaPlayer.State == LibVLCSharp.Shared.VLCState.Paused && !player.IsPlaying, TimeSpan.FromSeconds(5)));
        player.TogglePlayPause();
        Assert.True(SpinWait.SpinUntil(() => player.IsPlaying, TimeSpan.FromSeconds(5)));
        player.TogglePlayPause();
        Assert.True(SpinWait.SpinUntil(() => player.MediaPlayer.State == LibVLCSharp.Shared.VLCState.Paused, TimeSpan.FromSeconds(5)));
        player.MediaPlayer.Stop();
    }

    [Fact]
    public async Task StopSafeAsync_stops_the_stream_and_the_next_play_starts()
    {
        using var server = MediaServer();
        using var player = new PlayerService(new AppSettings());
        await StartMovie(player, server.BaseUrl);
        Assert.True(SpinWait.SpinUntil(() => player.PositionMilliseconds > 0, TimeSpan.FromSeconds(10)));

        // Afterwards the position must stay unchanged for 1.5 s, and neither the service flag nor
        // the native flag may report playing.
        await player.StopSafeAsync(700);
        var position = player.PositionMilliseconds;
        await Task.Delay(1500);
        Assert.Equal(position, player.PositionMilliseconds);
        Assert.False(player.IsPlaying || player.MediaPlayer.IsPlaying);

        var generation = await StartMovie(player, server.BaseUrl);
        Assert.Equal(player.CurrentPlaybackGeneration, generation);
        player.MediaPlayer.Stop();
    }

    [Fact]
    public async Task Mute_and_volume_commands_apply_in_the_order_given()
    {
        using var server = MediaServer();
        using var player = new PlayerService(new AppSettings());
        await StartMovie(player, server.BaseUrl);

        // Stop mutes and the next item unmutes; a mute followed by a volume above 0 ends unmuted.
        player.Stop();
        await StartMovie(player, server.BaseUrl);
        await Task.Delay(300);
        Assert.False(player.MediaPlayer.Mute);
        // Mute is applied first and volume 60 second, and the expected result is unmuted.
        player.SetMute(true);
        player.SetVolume(60);
        await Task.Delay(300);
        Assert.False(player.MediaPlayer.Mute);
        player.MediaPlayer.Stop();
    }

    [Fact]
    public async Task Dispose_releases_the_native_player_and_playback_ends()
    {
        using var server = MediaServer();
        // There is no using here, because the test disposes explicitly and then inspects the
        // object.
        var player = new PlayerService(new AppSettings());
        await StartMovie(player, server.BaseUrl);
        Assert.True(SpinWait.SpinUntil(() => player.PositionMilliseconds > 0, TimeSpan.FromSeconds(10)));

        player.Dispose();
        var position = player.PositionMilliseconds;
        await Task.Delay(1500);
        Assert.Equal(position, player.PositionMilliseconds);
        // A zero native reference on both the player and LibVLC shows that both native handles
        // were released.
        Assert.Equal(IntPtr.Zero, player.MediaPlayer.NativeReference);
        Assert.Equal(IntPtr.Zero, player.LibVlc.NativeReference);
    }

    /// <summary>
    /// Returns the started task without awaiting it, so callers await it after Play to get the
    /// generation.
    /// </summary>
    private static Task<int> StartMovie(PlayerService player, string baseUrl)
    {
        var movie = new MediaItem { StreamId = 202, Type = MediaType.Movie, ContainerExtension = "wav" };
        var started = Next(h => player.PlaybackStarted += h);
        player.Play(new XtreamService().BuildMovieUrl(new UserSession { Username = "ana", Password = "pw", ServerBaseUrl = baseUrl }, movie), movie);
        return started;
    }

    private static async Task<int> Next(Action<Action<int>> subscribe)
    {
        // RunContinuationsAsynchronously keeps the awaiting test from resuming on the player's
        // event thread inside TrySetResult; WaitAsync throws TimeoutException if no event arrives.
        var source = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(generation => source.TrySetResult(generation));
        return await source.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }

    private static byte[] MakeWav(int seconds)
    {
        const int rate = 8000;
        // At 8000 samples per second, 30 s gives 240000 mono 16-bit samples, or 480000 data bytes,
        // so the RIFF size is 36 + 480000 = 480036.
        var samples = rate * seconds;
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8); writer.Write(36 + samples * 2); writer.Write("WAVE"u8);
        // A PCM format chunk of 16 bytes, format 1, one channel, followed by the byte rate 8000 ×
        // 2 = 16000, block align 2 and 16 bits per sample; BinaryWriter writes little-endian, as
        // WAV requires.
        writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
        writer.Write(rate); writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(samples * 2);
        // A 440 Hz sine at amplitude 8000, well inside the 16-bit range.
        for (var i = 0; i < samples; i++) writer.Write((short)(Math.Sin(2 * Math.PI * 440 * i / rate) * 8000));
        writer.Flush();
        return stream.ToArray();
    }
}
