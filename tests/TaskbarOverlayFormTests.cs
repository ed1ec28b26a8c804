/*
 * Runs for both background modes and checks that a new speed sample widens the overlay to fit its
 * text while keeping its height.
 */
using NetMo.Network;
using NetMo.Settings;
using NetMo.UI;
using Xunit;

namespace NetMo.Tests;

public class TaskbarOverlayFormTests
{
    [Theory]
    [InlineData(OverlayBackgroundMode.Transparent)]
    [InlineData(OverlayBackgroundMode.MatchTaskbar)]
    public void UpdateSpeed_LaysTheOverlayOutToTheNewText(OverlayBackgroundMode mode)
    {
        using var overlay = new TaskbarOverlayForm(new AppSettings { BackgroundMode = mode });
        overlay.Show();
        // The condition is never true, so this pumps for the full 300 ms and lets the shown window
        // settle before its starting size is recorded.
        TestEnvironment.PumpMessagesUntil(() => false, 300);
        var zeroSize = overlay.ClientSize;

        overlay.UpdateSpeed(new SpeedSample(123.45 * 1024 * 1024, 678.9 * 1024));
        // Waits up to 2 s for the size to change, then asserts.
        TestEnvironment.PumpMessagesUntil(() => overlay.ClientSize != zeroSize, 2000);

        Assert.True(overlay.ClientSize.Width > zeroSize.Width, $"{zeroSize} -> {overlay.ClientSize}");
        Assert.Equal(zeroSize.Height, overlay.ClientSize.Height);
    }
}
