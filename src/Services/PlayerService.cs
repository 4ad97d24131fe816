/*
 * Wraps one LibVLC player: the constructor builds the engine and hooks player events that keep
 * position, duration and a playing flag in interlocked fields, so readers never call into native
 * code. Play(url, item, start) bumps a generation counter and attaches one-shot Playing and
 * EncounteredError handlers that raise PlaybackStarted or PlaybackFailed only while that
 * generation is still current. Pause, seek, volume, mute and resume go through QueueNative, which
 * runs them one at a time in request order on pool threads. Leaving playback, clearing and
 * disposing also bump the generation, so handlers from an earlier Play become no-ops.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LibVLCSharp.Shared;
using MeltaLin.Models;

namespace MeltaLin.Services;

public sealed class PlayerService : IDisposable
{
    /// <summary>
    /// Written by TimeChanged, SeekTo and the resume seek; Interlocked keeps the 64-bit value from
    /// being torn on 32-bit processes.
    /// </summary>
    private long _cachedPositionMilliseconds;
    private long _cachedDurationMilliseconds;
    /// <summary>
    /// Kept as an int (0 or 1) so it can use Volatile reads and writes; set by the Playing event,
    /// cleared by pause, stop, end, error and leaving playback.
    /// </summary>
    private int _cachedIsPlaying;
    /// <summary>
    /// Handlers capture this value when attached and act only while it still matches. Example: Play
    /// sets it to 3, the user leaves (4), then a late Playing event for 3 arrives and is ignored.
    /// </summary>
    private int _playGeneration;
    private int _playStarting; // 1 = Play() em andamento
    private int _recovering;   // 1 = recuperando erro
    /// <summary>
    /// Always within 0..100; reapplied to the native player each time playback is started or
    /// resumed.
    /// </summary>
    private int _volume;
    private bool _disposed;
    /// <summary>
    /// Guards replacement of _nativeQueue so two callers cannot chain onto the same tail and run
    /// out of order.
    /// </summary>
    private readonly object _nativeQueueLock = new();
    /// <summary>
    /// Starts completed, so the first queued action runs at once.
    /// </summary>
    private Task _nativeQueue = Task.CompletedTask;

    public LibVLC LibVlc { get; }
    public MediaPlayer MediaPlayer { get; }
    public MediaItem? CurrentItem { get; private set; }
    public string? CurrentUrl { get; private set; }

    public event Action<int>? PlaybackStarted;
    public event Action<int>? PlaybackFailed;
    /// <summary>
    /// Lets subscribers compare the generation passed with PlaybackStarted or PlaybackFailed
    /// against the current one.
    /// </summary>
    public int CurrentPlaybackGeneration => Volatile.Read(ref _playGeneration);

    public bool IsBusy => Volatile.Read(ref _playStarting) != 0;

    public bool IsRecovering => Volatile.Read(ref _recovering) != 0;

    public bool IsPlaying => Volatile.Read(ref _cachedIsPlaying) != 0;

    public long PositionMilliseconds => Math.Max(0, Interlocked.Read(ref _cachedPositionMilliseconds));

    public long DurationMilliseconds => Math.Max(0, Interlocked.Read(ref _cachedDurationMilliseconds));

    public PlayerService(AppSettings settings)
    {
        // Loads the native LibVLC libraries; must run before any LibVLC or MediaPlayer object is
        // created.
        Core.Initialize();

        // Example: a stored default of 150 becomes 100, and -5 becomes 0.
        _volume = Math.Clamp(settings.DefaultVolume, 0, 100);

        // Engine-wide options: hardware decoding follows the setting, and caching values are in
        // milliseconds.
        LibVlc = new LibVLC([
            settings.HardwareDecoding ? "--avcodec-hw=any" : "--avcodec-hw=none",
            "--network-caching=1200",
            "--live-caching=1200",
            "--file-caching=800",
            "--http-reconnect",
            "--no-video-title-show",
            "--quiet"
        ]);

        MediaPlayer = new MediaPlayer(LibVlc);
        // These handlers only write the cached fields; a negative time or length is stored as 0.
        MediaPlayer.TimeChanged += (_, e) => Interlocked.Exchange(ref _cachedPositionMilliseconds, Math.Max(0, e.Time));
        MediaPlayer.LengthChanged += (_, e) => Interlocked.Exchange(ref _cachedDurationMilliseconds, Math.Max(0, e.Length));
        MediaPlayer.Playing += (_, _) => Volatile.Write(ref _cachedIsPlaying, 1);
        MediaPlayer.Paused += (_, _) => Volatile.Write(ref _cachedIsPlaying, 0);
        MediaPlayer.Stopped += (_, _) => Volatile.Write(ref _cachedIsPlaying, 0);
        MediaPlayer.EndReached += (_, _) => Volatile.Write(ref _cachedIsPlaying, 0);

        // A failure here is swallowed; the volume is set again on every play and resume.
        try
        {
            MediaPlayer.Volume = _volume;
            MediaPlayer.Mute = false;
        }
        catch
        {
            // Algumas versoes do LibVLC retornam falha se o audio ainda nao estiver pronto.
        }
    }

    /// <summary>
    /// Returns true when the native player accepted the start request, not when media is actually
    /// playing; that later outcome arrives through PlaybackStarted or PlaybackFailed. A disposed
    /// service or blank URL returns false with no event; a URL that is not absolute makes new Uri
    /// throw, which the catch reports as PlaybackFailed.
    /// </summary>
    public bool Play(string url, MediaItem item, long startPositionMilliseconds = 0)
    {
        if (_disposed || string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        // Claiming the new generation first invalidates handlers still attached by any earlier
        // Play call.
        var generation = Interlocked.Increment(ref _playGeneration);
        CurrentUrl = url;
        CurrentItem = item;

        // Resets the cache so the UI does not show the previous stream's time or length before the
        // new stream reports its own.
        Interlocked.Exchange(ref _cachedPositionMilliseconds, 0);
        Interlocked.Exchange(ref _cachedDurationMilliseconds, 0);
        Volatile.Write(ref _cachedIsPlaying, 0);

        // IsBusy stays true until the finally block, whichever path the method leaves by.
        Volatile.Write(ref _playStarting, 1);

        EventHandler<EventArgs>? startedHandler = null;
        EventHandler<EventArgs>? failedHandler = null;

        // Detaches both one-shot handlers; called by whichever handler fires first, including a
        // stale one, and by the failure paths below.
        void Cleanup()
        {
            try
            {
                if (startedHandler is not null)
                {
                    MediaPlayer.Playing -= startedHandler;
                }

                if (failedHandler is not null)
                {
                    MediaPlayer.EncounteredError -= failedHandler;
                }
            }
            catch
            {
                // ignore detach failures
            }
        }

        // Fires on the first Playing event after attaching. A stale generation only detaches;
        // otherwise it marks the player as playing and raises PlaybackStarted, swallowing
        // subscriber exceptions so they do not escape into the player's event callback.
        startedHandler = (_, _) =>
        {
            if (generation != CurrentPlaybackGeneration)
            {
                Cleanup();
                return;
            }

            Volatile.Write(ref _cachedIsPlaying, 1);
            Cleanup();
            try { PlaybackStarted?.Invoke(generation); }
            catch { }
        };

        // Mirror of startedHandler for EncounteredError, raising PlaybackFailed for the current
        // generation only.
        failedHandler = (_, _) =>
        {
            if (generation != CurrentPlaybackGeneration)
            {
                Cleanup();
                return;
            }

            Volatile.Write(ref _cachedIsPlaying, 0);
            Cleanup();
            try { PlaybackFailed?.Invoke(generation); }
            catch { }
        };

        // Attached before the media is set and started, so a fast start or error cannot be missed.
        MediaPlayer.Playing += startedHandler;
        MediaPlayer.EncounteredError += failedHandler;

        try
        {
            // Disposed when the method returns, after it has been handed to the player.
            using var media = new Media(LibVlc, new Uri(url));

            // Per-media copies of the engine options, applied to this stream as media options.
            media.AddOption(":network-caching=1200");
            media.AddOption(":live-caching=1200");
            media.AddOption(":file-caching=800");
            media.AddOption(":http-reconnect=true");
            media.AddOption(":no-video-title-show");

            MediaPlayer.Media = media;

            // Vai para a fila nativa, depois de um mute ainda pendente do Stop anterior. Uma falha
            // ali e ignorada; a volume real sera aplicado novamente depois que o VLC inicializar o audio.
            QueueNative(() =>
            {
                MediaPlayer.Mute = false;
                MediaPlayer.Volume = _volume;
            });

            // The resume position applies only to non-live items with a positive offset, and only
            // once the Playing event shows the stream has started.
            if (startPositionMilliseconds > 0 && item.Type != MediaType.Live)
            {
                EventHandler<EventArgs>? seekHandler = null;
                // One-shot: the finally detaches it after its first run, whether the seek worked,
                // threw, or the generation had moved on.
                seekHandler = (_, _) =>
                {
                    try
                    {
                        if (generation == CurrentPlaybackGeneration)
                        {
                            MediaPlayer.Time = startPositionMilliseconds;
                            // Updates the cache at once, so the UI shows the resume point before
                            // the next TimeChanged.
                            Interlocked.Exchange(ref _cachedPositionMilliseconds, startPositionMilliseconds);
                        }
                    }
                    catch
                    {
                        // O historico e best-effort; a reproducao segue mesmo se o seek falhar.
                    }
                    finally
                    {
                        if (seekHandler is not null)
                        {
                            MediaPlayer.Playing -= seekHandler;
                        }
                    }
                };

                MediaPlayer.Playing += seekHandler;
            }

            // Returns at once; true only means the start request was accepted.
            var started = MediaPlayer.Play();

            // On a refused start neither handler will fire, so both are removed and the failure is
            // reported here.
            if (!started)
            {
                Cleanup();
                try { PlaybackFailed?.Invoke(generation); }
                catch { }
            }

            return started;
        }
        catch
        {
            Cleanup();
            try { PlaybackFailed?.Invoke(generation); }
            catch { }
            return false;
        }
        finally
        {
            Volatile.Write(ref _playStarting, 0);
        }
    }

    /// <summary>
    /// Resumes without reloading: queued behind any pending mute from SoftLeavePlayback, then
    /// unmutes and reapplies the volume before calling Play.
    /// </summary>
    public void Play()
    {
        if (_disposed) return;
        QueueNative(() =>
        {
            // LibVLC pode ficar sem audio/retornar falha se o caminho ja estiver
            // pronto. Este reinicio blindado evita UI/icone em exibicao, mas sem som.
            MediaPlayer.Mute = false;
            MediaPlayer.Volume = _volume;
            MediaPlayer.Play();
        });
    }

    public void Pause()
    {
        if (_disposed) return;
        QueueNative(() => MediaPlayer.Pause());
    }

    /// <summary>
    /// Decides from the cached flag, which changes when the player's events arrive, not when a
    /// command is queued.
    /// </summary>
    public void TogglePlayPause()
    {
        if (_disposed) return;

        if (IsPlaying)
        {
            Pause();
            return;
        }

        Play();
    }

    /// <summary>
    /// Does nothing for live items or before the length is known. Example: at 95 000 ms of a 100
    /// 000 ms item, +10 s targets min(105 000, 100 000) = 100 000.
    /// </summary>
    public void SeekForward(int seconds = 10)
    {
        if (_disposed || CurrentItem?.Type == MediaType.Live) return;

        var duration = DurationMilliseconds;
        if (duration <= 0) return;

        var target = Math.Min(PositionMilliseconds + seconds * 1000L, duration);
        SeekTo(Math.Min(target, duration));
    }

    /// <summary>
    /// SeekTo does the duration check and clamping. Example: at 4 000 ms, back 10 s gives -6 000,
    /// clamped to 0.
    /// </summary>
    public void SeekBackward(int seconds = 10)
    {
        if (_disposed || CurrentItem?.Type == MediaType.Live) return;

        var target = PositionMilliseconds - seconds * 1000L;
        SeekTo(Math.Max(0, target));
    }

    /// <summary>
    /// Clamps to 0..duration and writes the cache before queuing, so position reads show the target
    /// at once although the native seek runs later.
    /// </summary>
    public void SeekTo(long milliseconds)
    {
        if (_disposed || CurrentItem?.Type == MediaType.Live) return;

        var duration = DurationMilliseconds;
        if (duration <= 0) return;

        var target = Math.Clamp(milliseconds, 0, duration);
        Interlocked.Exchange(ref _cachedPositionMilliseconds, target);
        QueueNative(() => MediaPlayer.Time = target);
    }

    /// <summary>
    /// The field is updated even after dispose; the local copy fixes the value at call time, so a
    /// later SetVolume cannot change what this queued command applies.
    /// </summary>
    public void SetVolume(int value)
    {
        _volume = Math.Clamp(value, 0, 100);

        if (_disposed) return;
        var volume = _volume;
        QueueNative(() =>
        {
            MediaPlayer.Volume = volume;
            // A volume above zero also unmutes; setting 0 leaves mute as it was.
            if (volume > 0)
            {
                MediaPlayer.Mute = false;
            }
        });
    }

    public void SetMute(bool mute)
    {
        if (_disposed) return;
        QueueNative(() => MediaPlayer.Mute = mute);
    }

    /// <summary>
    /// A blank ratio or "Auto" (any case) clears the ratio so the stream's own is used; any other
    /// string, such as 16:9, is passed through as is.
    /// </summary>
    public void SetAspectRatio(string ratio)
    {
        if (_disposed) return;
        QueueNative(() =>
        {
            if (string.IsNullOrWhiteSpace(ratio) || ratio.Equals("Auto", StringComparison.OrdinalIgnoreCase))
            {
                MediaPlayer.AspectRatio = null;
                return;
            }
            MediaPlayer.AspectRatio = ratio;
        });
    }

    /// <summary>
    /// Only clears the playing flag and returns a completed task; IsRecovering is true just between
    /// the two writes inside this call.
    /// </summary>
    public Task RecoverFromErrorAsync(int timeoutMilliseconds = 500)
    {
        Volatile.Write(ref _recovering, 1);

        Volatile.Write(ref _cachedIsPlaying, 0);

        Volatile.Write(ref _recovering, 0);

        return Task.CompletedTask;
    }

    public void Stop()
    {
        SoftLeavePlayback();
    }

    /// <summary>
    /// Leaves playback softly, then stops the native player on a pool thread, outside the command
    /// queue, and waits for whichever ends first, the stop or the timeout; if the timeout wins, the
    /// stop keeps running.
    /// </summary>
    public async Task StopSafeAsync(int timeoutMilliseconds = 700)
    {
        SoftLeavePlayback();
        if (_disposed) return;

        // O Stop do LibVLC bloqueia; roda fora da UI e espera no maximo o limite.
        var stop = Task.Run(() =>
        {
            try { MediaPlayer.Stop(); }
            catch { }
        });
        await Task.WhenAny(stop, Task.Delay(timeoutMilliseconds));
    }

    /// <summary>
    /// Does not stop the native player: it invalidates the current generation, clears the playing
    /// flag and queues a mute, so pending start handlers go quiet and audio stops while the stream
    /// stays loaded.
    /// </summary>
    public void SoftLeavePlayback()
    {
        Interlocked.Increment(ref _playGeneration);
        Volatile.Write(ref _cachedIsPlaying, 0);

        SetMute(true);
    }

    /// <summary>
    /// Also forgets the item, URL and cached times; the muted player is left as it is.
    /// </summary>
    public void Clear()
    {
        SoftLeavePlayback();

        CurrentItem = null;
        CurrentUrl = null;
        Interlocked.Exchange(ref _cachedPositionMilliseconds, 0);
        Interlocked.Exchange(ref _cachedDurationMilliseconds, 0);
    }

    /// <summary>
    /// Each action is chained with ContinueWith on the default scheduler, so it runs on a pool
    /// thread after the previous one ends, with its exception caught inside. Actions queued before
    /// dispose skip themselves once _disposed is set.
    /// </summary>
    private void QueueNative(Action action)
    {
        if (_disposed) return;

        // Os comandos rodam um de cada vez, na ordem em que foram pedidos.
        lock (_nativeQueueLock) _nativeQueue = _nativeQueue.ContinueWith(_ =>
        {
            if (_disposed) return;

            try
            {
                action();
            }
            catch
            {
                // A thread nativa nunca deve derrubar a UI.
            }
        }, TaskScheduler.Default);
    }

    public void Dispose()
    {
        // Set first, so no new command is queued and queued ones become no-ops.
        _disposed = true;
        Interlocked.Increment(ref _playGeneration);

        Volatile.Write(ref _cachedIsPlaying, 0);

        // Espera o comando nativo em curso; liberar o MediaPlayer encerra a reproducao.
        _nativeQueue.Wait();
        // Released only after the queue's current tail has completed, so a running action does not
        // touch a disposed player.
        MediaPlayer.Dispose();
        LibVlc.Dispose();
    }
}
