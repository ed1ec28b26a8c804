/*
 * Checks that AppSettings survives a save-and-load round trip, falls back to defaults when the
 * config file holds invalid JSON, and adds or removes the current user's NetMo Run registry value
 * according to StartWithWindows. These tests touch the per-user config file and the Run key, which
 * is one reason the test assembly turns off parallel runs.
 */
using Microsoft.Win32;
using NetMo.Settings;
using Xunit;

namespace NetMo.Tests;

public class AppSettingsTests
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NetMo", "config.json");

    [Fact]
    public void Load_ReturnsWhatSaveWrote()
    {
        new AppSettings
        {
            UseAllActiveAdapters = false,
            SelectedAdapterIds = ["eth0", "wlan0"],
            RefreshIntervalMs = 2000,
            DisplayOffsetX = -40,
            BackgroundMode = OverlayBackgroundMode.MatchTaskbar
        }.Save();

        var loaded = AppSettings.Load();

        Assert.False(loaded.UseAllActiveAdapters);
        Assert.Equal(["eth0", "wlan0"], loaded.SelectedAdapterIds);
        Assert.Equal(2000, loaded.RefreshIntervalMs);
        Assert.Equal(-40, loaded.DisplayOffsetX);
        Assert.Equal(OverlayBackgroundMode.MatchTaskbar, loaded.BackgroundMode);
    }

    [Fact]
    public void Load_GivesDefaultsForAnUnreadableConfig()
    {
        // The folder may not exist yet, so it is created before the invalid JSON is written.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, "{ not json");

        var loaded = AppSettings.Load();

        // Defaults expected after a failed parse: all active adapters, a 1000 ms refresh and a
        // transparent background.
        Assert.True(loaded.UseAllActiveAdapters);
        Assert.Equal(1000, loaded.RefreshIntervalMs);
        Assert.Equal(OverlayBackgroundMode.Transparent, loaded.BackgroundMode);
    }

    [Fact]
    public void Save_WritesAndRemovesTheRunValue()
    {
        // Creating the Run key first means ReadRunValue can open it, so a null result shows that
        // the value is absent, not that the key is missing.
        Registry.CurrentUser.CreateSubKey(RunKeyPath).Dispose();
        try
        {
            new AppSettings { StartWithWindows = true }.Save();
            // The stored command is the executable path in double quotes, which keeps a path with
            // spaces intact.
            Assert.Equal($"\"{Application.ExecutablePath}\"", ReadRunValue());

            new AppSettings { StartWithWindows = false }.Save();
            Assert.Null(ReadRunValue());
        }
        finally
        {
            // Deleting the value even after a failed assertion keeps the test from leaving an
            // autostart entry behind.
            using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            runKey?.DeleteValue("NetMo", throwOnMissingValue: false);
        }
    }

    private static object? ReadRunValue()
    {
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return runKey?.GetValue("NetMo");
    }
}
