/*
 * Player preferences with defaults: start volume, hardware decoding, seek step.
 */
namespace MeltaLin.Models;

public sealed class AppSettings
{
    public int DefaultVolume { get; set; } = 80;
    public bool HardwareDecoding { get; set; } = true;
    public int SeekSeconds { get; set; } = 10;
}
