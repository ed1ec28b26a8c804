/*
 * Turns byte-per-second rates into short text using 1024-based units, and joins the download and
 * upload rates into the single line the overlay draws.
 */
namespace NetMo.Network;

public readonly record struct SpeedSample(double DownloadBytesPerSecond, double UploadBytesPerSecond);

public static class SpeedFormatter
{
    private static readonly string[] Units = ["B/s", "KB/s", "MB/s", "GB/s"];

    public static string Format(double bytesPerSecond)
    {
        if (bytesPerSecond < 0)
        {
            bytesPerSecond = 0;
        }

        var unitIndex = 0;
        var value = bytesPerSecond;

        // Example: 1536 divides once to 1.5 and prints "1.5 KB/s", while 500 stays "500 B/s".
        // Values beyond the GB range stay in GB/s.
        while (value >= 1024 && unitIndex < Units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return unitIndex == 0 ? $"{value:0} {Units[unitIndex]}" : $"{value:0.0#} {Units[unitIndex]}";
    }

    public static string FormatDisplay(SpeedSample sample)
    {
        return $"↓{Format(sample.DownloadBytesPerSecond)}  ↑{Format(sample.UploadBytesPerSecond)}";
    }
}
