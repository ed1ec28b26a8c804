/*
 * Pins SpeedFormatter's output: units stepping by 1024 and the arrowed download/upload line.
 */
using NetMo.Network;
using Xunit;

namespace NetMo.Tests;

public class SpeedFormatterTests
{
    [Fact]
    public void Format_PicksTheLargestFittingUnit()
    {
        // Negative rates show as 0, whole bytes have no decimals, larger units keep one or two
        // decimals (1536 gives 1.5 KB/s), and GB is the top unit, so 2 TB reads 2048.0 GB/s.
        Assert.Equal("0 B/s", SpeedFormatter.Format(-5));
        Assert.Equal("1023 B/s", SpeedFormatter.Format(1023));
        Assert.Equal("1.5 KB/s", SpeedFormatter.Format(1536));
        Assert.Equal("2.25 MB/s", SpeedFormatter.Format(2.25 * 1024 * 1024));
        Assert.Equal("3.0 GB/s", SpeedFormatter.Format(3.0 * 1024 * 1024 * 1024));
        Assert.Equal("2048.0 GB/s", SpeedFormatter.Format(2048.0 * 1024 * 1024 * 1024));
    }

    [Fact]
    public void FormatDisplay_ShowsDownloadThenUpload()
    {
        // Download comes first, then two spaces, then upload.
        Assert.Equal("↓1.0 KB/s  ↑12 B/s", SpeedFormatter.FormatDisplay(new SpeedSample(1024, 12)));
    }
}
