/*
 * Holds user preferences and persists them as indented JSON in a NetMo folder under the roaming
 * application data directory. Load falls back to defaults when the file is missing, unreadable or
 * invalid. Save also mirrors StartWithWindows into the current user's Run registry key.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace NetMo.Settings;

public sealed class AppSettings
{
    public const string AllActiveToken = "__ALL_ACTIVE__";

    private static readonly string ConfigDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "NetMo");

    private static readonly string ConfigPath = Path.Combine(ConfigDirectory, "config.json");

    public bool UseAllActiveAdapters { get; set; } = true;

    public List<string> SelectedAdapterIds { get; set; } = [];

    public int RefreshIntervalMs { get; set; } = 1000;

    public bool StartWithWindows { get; set; }

    public int DisplayOffsetX { get; set; }

    public OverlayBackgroundMode BackgroundMode { get; set; } = OverlayBackgroundMode.Transparent;

    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(ConfigPath))
            {
                return new AppSettings();
            }

            var json = File.ReadAllText(ConfigPath);
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public void Save()
    {
        // Creates the folder on the first save. Write and registry errors are not caught here and
        // reach the caller.
        Directory.CreateDirectory(ConfigDirectory);
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions
        {
            WriteIndented = true
        });
        File.WriteAllText(ConfigPath, json);
        ApplyStartupSetting(StartWithWindows);
    }

    public static void ApplyStartupSetting(bool enabled)
    {
        using var key = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            writable: true);

        if (key is null)
        {
            return;
        }

        if (enabled)
        {
            var exePath = Application.ExecutablePath;
            if (!string.IsNullOrEmpty(exePath))
            {
                // Quoting the path keeps it a single command when it contains spaces.
                key.SetValue("NetMo", $"\"{exePath}\"");
            }
        }
        else
        {
            // Removing a value that is absent does nothing, so disabling startup twice does not
            // throw.
            key.DeleteValue("NetMo", throwOnMissingValue: false);
        }
    }
}
