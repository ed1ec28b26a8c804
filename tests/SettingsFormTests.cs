/*
 * Checks that SettingsForm gives back the settings it was opened with, and that out-of-range
 * refresh intervals and display offsets are clamped when read back.
 */
using NetMo.Network;
using NetMo.Settings;
using NetMo.UI;
using Xunit;

namespace NetMo.Tests;

public class SettingsFormTests
{
    [Fact]
    public void BuildSettings_ReturnsTheSettingsItWasOpenedOn()
    {
        // Takes at most one id from the adapters actually available, so the form can show the
        // selection; on a machine with none, the list is empty.
        var selected = AdapterInfo.GetAvailableAdapters().Select(a => a.Id).Take(1).ToList();
        var settings = new AppSettings
        {
            UseAllActiveAdapters = false,
            SelectedAdapterIds = selected,
            RefreshIntervalMs = 750,
            StartWithWindows = true,
            DisplayOffsetX = -25,
            BackgroundMode = OverlayBackgroundMode.MatchTaskbar
        };

        using var form = new SettingsForm(settings);
        var built = form.BuildSettings();

        Assert.False(built.UseAllActiveAdapters);
        Assert.Equal(selected, built.SelectedAdapterIds);
        Assert.Equal(750, built.RefreshIntervalMs);
        Assert.True(built.StartWithWindows);
        Assert.Equal(-25, built.DisplayOffsetX);
        Assert.Equal(OverlayBackgroundMode.MatchTaskbar, built.BackgroundMode);
    }

    [Fact]
    public void BuildSettings_ClampsValuesOutsideTheRanges()
    {
        // The expectations pin the ranges at 250–5000 ms for refresh and -500 to 500 for the
        // offset: 10 becomes 250, 60000 becomes 5000, and -9000 and 9000 become -500 and 500.
        using var low = new SettingsForm(new AppSettings { RefreshIntervalMs = 10, DisplayOffsetX = -9000 });
        using var high = new SettingsForm(new AppSettings { RefreshIntervalMs = 60000, DisplayOffsetX = 9000 });

        Assert.Equal(250, low.BuildSettings().RefreshIntervalMs);
        Assert.Equal(-500, low.BuildSettings().DisplayOffsetX);
        Assert.Equal(5000, high.BuildSettings().RefreshIntervalMs);
        Assert.Equal(500, high.BuildSettings().DisplayOffsetX);
    }
}
