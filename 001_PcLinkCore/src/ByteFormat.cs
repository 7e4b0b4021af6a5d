/*
 * Turns byte counts, transfer rates and second counts into short readable text, and Speed reuses
 * Size with a per-second suffix.
 */
namespace PcLink.Core;

/// <summary>数と時間を、わかりやすい言葉にする。</summary>
public static class ByteFormat
{
    public static string Size(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):0.##} GB",
    };

    public static string Speed(double bytesPerSecond) =>
        bytesPerSecond > 0 && !double.IsInfinity(bytesPerSecond) ? $"{Size((long)bytesPerSecond)}/秒" : "";

    public static string Duration(double seconds)
    {
        // Under a minute the value rounds up, with a floor of one: 0.2 gives 1秒 and 59.1 gives
        // 60秒.
        if (seconds < 60) return $"{Math.Max(1, Math.Ceiling(seconds))}秒";
        if (seconds < 3600) return $"{(int)(seconds / 60)}分{(int)(seconds % 60)}秒";
        return $"{(int)(seconds / 3600)}時間{(int)(seconds % 3600 / 60)}分";
    }
}
