/*
 * Holds playback position, duration, volume and live flag as plain settable values.
 */
namespace MeltaLin
{
    public sealed class FullscreenPlaybackResult
    {
        public long PositionMilliseconds { get; set; }
        public long DurationMilliseconds { get; set; }
        public int Volume { get; set; }
        public bool IsLive { get; set; }
    }
}
